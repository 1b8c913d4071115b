/*
 * Reads the power supplier's power budget with a token-authenticated GET, returning the JSON array
 * body as PowerBudgetInfo items.
 */
using ZalroRia.SwitchUtils.Interfaces;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    public class GetPowerBudgetCommand : BaseApiCommand<PowerBudgetInfo[]>
    {
        public GetPowerBudgetCommand(string ipAddress, string protocol, string token) 
            : base(ipAddress, protocol, token)
        {
            // Makes the token required; with the base alone, a missing token would just send the
            // request without authentication.
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException(nameof(token));
        }

        public override HttpRequestMessage BuildRequest() => 
            CreateRequest(HttpMethod.Get, "/api/power_supplier/powerbudget/");

        public override async Task<PowerBudgetInfo[]> ProcessResponseAsync(HttpResponseMessage response) => 
            await DeserializeResponseAsync<PowerBudgetInfo>(response);
    }
}
