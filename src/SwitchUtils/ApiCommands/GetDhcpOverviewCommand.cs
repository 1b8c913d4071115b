/*
 * Retrieves the DHCP adapter configurations with a token-authenticated GET and deserializes the
 * JSON array body into DhcpOverviewInfo items through the base helper.
 */
using ZalroRia.SwitchUtils.Interfaces;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    public class GetDhcpOverviewCommand : BaseApiCommand<DhcpOverviewInfo[]>
    {
        public GetDhcpOverviewCommand(string ipAddress, string protocol, string token) 
            : base(ipAddress, protocol, token)
        {
            // Rejects a null or empty token, which the base class would otherwise accept and
            // simply leave out of the request.
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException(nameof(token));
        }

        public override HttpRequestMessage BuildRequest() => 
            CreateRequest(HttpMethod.Get, "/api/dhcp_server/dhcpadapterconfigs/");

        public override async Task<DhcpOverviewInfo[]> ProcessResponseAsync(HttpResponseMessage response) => 
            await DeserializeResponseAsync<DhcpOverviewInfo>(response);
    }
}
