/*
 * Fetches the power allocation policy with a token-authenticated GET and deserializes the JSON
 * array reply into PowerAllocationPolicyInfo items.
 */
using ZalroRia.SwitchUtils.Interfaces;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    public class GetPowerPolicyCommand : BaseApiCommand<PowerAllocationPolicyInfo[]>
    {
        public GetPowerPolicyCommand(string ipAddress, string protocol, string token) 
            : base(ipAddress, protocol, token)
        {
            // Throws on a null or empty token so the request is never built without an
            // Authorization header.
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException(nameof(token));
        }

        public override HttpRequestMessage BuildRequest() => 
            CreateRequest(HttpMethod.Get, "/api/power_supplier/policy/");

        public override async Task<PowerAllocationPolicyInfo[]> ProcessResponseAsync(HttpResponseMessage response) => 
            await DeserializeResponseAsync<PowerAllocationPolicyInfo>(response);
    }
}
