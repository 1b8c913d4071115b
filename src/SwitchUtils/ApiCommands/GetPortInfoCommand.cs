/*
 * Lists the PoE switch ports with a token-authenticated GET and deserializes the JSON array body
 * into PortInfo items.
 */
using ZalroRia.SwitchUtils.Interfaces;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    public class GetPortInfoCommand : BaseApiCommand<PortInfo[]>
    {
        public GetPortInfoCommand(string ipAddress, string protocol, string token) 
            : base(ipAddress, protocol, token)
        {
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException(nameof(token), "Token is required for this API call.");
        }

        public override HttpRequestMessage BuildRequest() => 
            CreateRequest(HttpMethod.Get, "/api/telvonex_center/poe_switch_ports/");

        public override async Task<PortInfo[]> ProcessResponseAsync(HttpResponseMessage response)
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            // Works like the base DeserializeResponseAsync helper: the body must be a JSON array,
            // and a literal null body gives a null result.
            var result = JsonConvert.DeserializeObject<PortInfo[]>(responseBody);
            return result!;
        }
    }
}
