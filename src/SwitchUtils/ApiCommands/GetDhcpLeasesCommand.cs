/*
 * Counts DHCP server clients by fetching the client list with a token-authenticated GET and
 * returning the number of elements in the JSON array.
 */
using ZalroRia.SwitchUtils.Interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    public class GetDhcpLeasesCommand : BaseApiCommand<int>
    {
        public GetDhcpLeasesCommand(string ipAddress, string protocol, string token) 
            : base(ipAddress, protocol, token)
        {
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException(nameof(token));
        }

        public override HttpRequestMessage BuildRequest() => 
            CreateRequest(HttpMethod.Get, "/api/dhcp_server/clients/");

        public override async Task<int> ProcessResponseAsync(HttpResponseMessage response)
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            try
            {
                // Parsed without a typed model because only the element count is used; an empty
                // array gives 0.
                JArray jarr = JArray.Parse(responseBody);
                return jarr.Count;
            }
            catch (Exception ex)
            {
                // Any parse failure, such as an object body or an HTML error page, is rethrown as
                // a plain Exception carrying the parser's message.
                throw new Exception("Failed to parse DHCP leases: " + ex.Message);
            }
        }
    }
}
