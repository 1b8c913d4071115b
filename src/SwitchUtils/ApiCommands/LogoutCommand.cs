using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ZalroRia.SwitchUtils;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    /// <summary>
    /// API command to log out from the device
    /// </summary>
    public class LogoutCommand : BaseApiCommand<bool>
    {
        /// <summary>
        /// Creates a new instance of LogoutCommand
        /// </summary>
        /// <param name="ipAddress">The IP address of the device</param>
        /// <param name="protocol">The protocol to use (http or https)</param>
        /// <param name="token">The authentication token</param>
        public LogoutCommand(string ipAddress, string protocol, string token)
            : base(ipAddress, protocol, token)
        {
        }

        public override HttpRequestMessage BuildRequest()
        {
            return CreateRequest(HttpMethod.Post, "/api/authentication/user/logout/");
        }

        public override Task<bool> ProcessResponseAsync(HttpResponseMessage response)
        {
            // A 401 or 403 also counts as success: a session the device already rejects is treated
            // as logged out.
            return Task.FromResult(response.IsSuccessStatusCode || 
                                   response.StatusCode == HttpStatusCode.Unauthorized || 
                                   response.StatusCode == HttpStatusCode.Forbidden);
        }
    }
}
