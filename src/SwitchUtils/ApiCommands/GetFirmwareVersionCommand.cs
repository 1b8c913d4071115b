/*
 * Reads firmware information from the device without authentication, deserializing the JSON array
 * reply into FirmwareVersionInfo items.
 */
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils.Interfaces;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    public class GetFirmwareVersionCommand : BaseApiCommand<FirmwareVersionInfo[]>
    {
        public GetFirmwareVersionCommand(string ipAddress, string protocol) 
            : base(ipAddress, protocol, null) { }

        public override HttpRequestMessage BuildRequest() => 
            CreateRequest(HttpMethod.Get, "/api/toolkit/informationabout/?format=json");

        public override async Task<FirmwareVersionInfo[]> ProcessResponseAsync(HttpResponseMessage response) => 
            await DeserializeResponseAsync<FirmwareVersionInfo>(response);
    }
}
