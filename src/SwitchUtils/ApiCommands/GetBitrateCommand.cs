/*
 * Fetches statistics for one fixed PoE switch port with a token-authenticated GET and returns them
 * wrapped in a one-element array.
 */
using ZalroRia.SwitchUtils.Interfaces;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    public class GetBitrateCommand : BaseApiCommand<BitrateInfo[]>
    {
        public GetBitrateCommand(string ipAddress, string protocol, string token) 
            : base(ipAddress, protocol, token)
        {
            // The base accepts a null token, so this check makes the token mandatory here; an
            // empty string is rejected too.
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException(nameof(token));
        }

        public override HttpRequestMessage BuildRequest() => 
            CreateRequest(HttpMethod.Get, "/api/telvonex_center/poe_switch_ports/27/");

        // Backend returns a single port statistics object (not an array), so we
        // wrap it to keep the caller's `[0]` indexing unchanged.
        public override async Task<BitrateInfo[]> ProcessResponseAsync(HttpResponseMessage response)
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<BitrateInfo>(responseBody);
            // If the body is the literal null, the array holds a single null element.
            return new[] { result! };
        }
    }
}
