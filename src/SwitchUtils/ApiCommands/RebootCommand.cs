using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    /// <summary>
    /// API command to reboot the PoE switch
    /// </summary>
    public class RebootCommand : BaseApiCommand<bool>
    {
        /// <summary>
        /// Creates a new instance of RebootCommand
        /// </summary>
        /// <param name="ipAddress">The IP address of the device</param>
        /// <param name="protocol">The protocol to use (http or https)</param>
        /// <param name="token">The authentication token</param>
        public RebootCommand(string ipAddress, string protocol, string token)
            : base(ipAddress, protocol, token)
        {
            // Reboot requires a token; an empty one fails here instead of producing an
            // unauthorized request.
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException(nameof(token));
        }

        public override HttpRequestMessage BuildRequest()
        {
            // A successful status only means the device accepted the reboot; the switch may go
            // offline right after.
            return CreateRequest(HttpMethod.Post, "/api/toolkit/actions/reboot/");
        }

        public override Task<bool> ProcessResponseAsync(HttpResponseMessage response)
        {
            return Task.FromResult(response.IsSuccessStatusCode);
        }
    }
}
