using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    /// <summary>
    /// API command to get device uptime information
    /// </summary>
    public class GetUptimeCommand : BaseApiCommand<UptimeInfo[]>
    {
        /// <summary>
        /// Creates a new instance of GetUptimeCommand
        /// </summary>
        /// <param name="ipAddress">The IP address of the device</param>
        /// <param name="protocol">The protocol to use (http or https)</param>
        /// <param name="token">The authentication token</param>
        public GetUptimeCommand(string ipAddress, string protocol, string? token = null)
            : base(ipAddress, protocol, token)
        {
        }

        public override HttpRequestMessage BuildRequest()
        {
            // The dynamic information endpoint is used because uptime changes between calls,
            // unlike the static serial data.
            return CreateRequest(HttpMethod.Get, "/api/toolkit/informationgeneraldynamic/?format=json");
        }

        public override async Task<UptimeInfo[]?> ProcessResponseAsync(HttpResponseMessage response)
        {
            return await DeserializeResponseAsync<UptimeInfo>(response);
        }
    }
}
