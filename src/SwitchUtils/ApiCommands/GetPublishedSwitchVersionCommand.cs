using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ZalroRia.DataModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    /// <summary>
    /// API command to get the latest published firmware version for PoE switch based on PIA ID
    /// </summary>
    public class GetPublishedSwitchVersionCommand : BaseApiCommand<SwitchVersionInfo>
    {
        private readonly string _piaId;

        /// <summary>
        /// Creates a new instance of GetPublishedSwitchVersionCommand
        /// </summary>
        /// <param name="piaId">The PIA ID of the switch</param>
        /// <param name="token">The authentication token for the firmware gateway</param>
        public GetPublishedSwitchVersionCommand(string piaId, string token)
            : base("gateway.api.vendor.example", "https", token)
        {
            if (string.IsNullOrEmpty(piaId))
                throw new ArgumentNullException(nameof(piaId));

            _piaId = piaId;
        }

        public override HttpRequestMessage BuildRequest()
        {
            // The query asks for one record only, newest version first, limited to published
            // firmware for this PIA ID; the ID is inserted into the query string as given.
            var path = $"/info-ext/pubapi/v2/firmwares?page=0&size=1&sortDirection=DESC&sortField=version&piaId={_piaId}&published=true";

            var request = CreateRequest(HttpMethod.Get, path);

            if (!string.IsNullOrEmpty(Token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);

            return request;
        }

        public override async Task<SwitchVersionInfo?> ProcessResponseAsync(HttpResponseMessage response)
        {
            // A non-success status throws here instead of returning null, so callers see failures
            // and "nothing found" differently.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            var jsonContent = JObject.Parse(content);

            // An absent, empty or non-array "content" yields null rather than an exception, so
            // callers must treat null as "no published firmware".
            if (jsonContent["content"] is not { HasValues: true } || jsonContent["content"].First == null)
                return null;

            // Only the first element is deserialized, which with the descending version sort is
            // the highest published version.
            return
                JsonConvert.DeserializeObject<SwitchVersionInfo>(jsonContent["content"]
                    .First.ToString());
        }
    }
}
