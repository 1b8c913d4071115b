using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    /// <summary>
    /// API command to get device serial number information
    /// </summary>
    public class GetSerialNumberCommand : BaseApiCommand<SerialNumberInfo[]>
    {
        /// <summary>
        /// Creates a new instance of GetSerialNumberCommand
        /// </summary>
        /// <param name="ipAddress">The IP address of the device</param>
        /// <param name="protocol">The protocol to use (http or https)</param>
        /// <param name="token">The authentication token</param>
        public GetSerialNumberCommand(string ipAddress, string protocol, string token)
            : base(ipAddress, protocol, token)
        {
            // The token is checked only for null or empty; a missing token fails at construction
            // rather than when the request is sent.
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException(nameof(token));
        }

        public override HttpRequestMessage BuildRequest()
        {
            // The static information endpoint carries the serial number; the response is read as
            // an array of entries.
            return CreateRequest(HttpMethod.Get, "/api/toolkit/informationgeneralstatic/?format=json");
        }

        public override async Task<SerialNumberInfo[]?> ProcessResponseAsync(HttpResponseMessage response)
        {
            // Whatever DeserializeResponseAsync returns is passed through unchanged, so a null
            // result reaches the caller as is.
            return await DeserializeResponseAsync<SerialNumberInfo>(response);
        }
    }
}
