using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    /// <summary>
    /// API command to control PoE functionality on the switch
    /// </summary>
    public class PoeControllerCommand : BaseApiCommand<bool>
    {
        private readonly bool _enable;

        /// <summary>
        /// Creates a new instance of PoeControllerCommand
        /// </summary>
        /// <param name="ipAddress">The IP address of the device</param>
        /// <param name="protocol">The protocol to use (http or https)</param>
        /// <param name="token">The authentication token</param>
        /// <param name="enable">Whether to enable or disable PoE</param>
        public PoeControllerCommand(string ipAddress, string protocol, string token, bool enable)
            : base(ipAddress, protocol, token)
        {
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException(nameof(token));

            _enable = enable;
        }

        public override HttpRequestMessage BuildRequest()
        {
            // PATCH to "all" changes the admin state of every PoE port at once, not just a single
            // port.
            var request = CreateRequest(HttpMethod.Patch, "/api/power_supplier/poes/all/");

            // The anonymous object serializes to {"admin_state":true} or {"admin_state":false}.
            var body = new { admin_state = _enable };
            var json = JsonConvert.SerializeObject(body);

            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            
            return request;
        }

        public override Task<bool> ProcessResponseAsync(HttpResponseMessage response)
        {
            // Only the status code is checked; the response body is not read.
            return Task.FromResult(response.IsSuccessStatusCode);
        }
    }
}
