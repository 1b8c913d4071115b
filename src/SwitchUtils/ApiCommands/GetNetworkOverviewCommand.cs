/*
 * Retrieves the network settings with a token-authenticated GET and maps the JSON array body onto
 * NetworkOverviewInfo items via the base deserializer.
 */
using ZalroRia.SwitchUtils.Interfaces;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    public class GetNetworkOverviewCommand : BaseApiCommand<NetworkOverviewInfo[]>
    {
        public GetNetworkOverviewCommand(string ipAddress, string protocol, string token) 
            : base(ipAddress, protocol, token)
        {
            // A null or empty token throws here, because the base constructor treats tokens as
            // optional.
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException(nameof(token));
        }

        public override HttpRequestMessage BuildRequest() => 
            CreateRequest(HttpMethod.Get, "/api/telvonex_center/network_settings/");

        public override async Task<NetworkOverviewInfo[]> ProcessResponseAsync(HttpResponseMessage response) => 
            await DeserializeResponseAsync<NetworkOverviewInfo>(response);
    }
}
