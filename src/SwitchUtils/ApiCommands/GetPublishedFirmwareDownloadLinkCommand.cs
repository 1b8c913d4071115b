/*
 * Asks a fixed external HTTPS host, not a local device, for a firmware binary download link. It
 * authenticates with a bearer token and returns the parsed JSON object.
 */
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils.Interfaces;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    public class GetPublishedFirmwareDownloadLinkCommand : BaseApiCommand<FirmwareDownloadLinkInfo>
    {
        private readonly int _firmwareId;
        private readonly string _piaId;

        /// <summary>
        /// Host and protocol are fixed, so certificate validation stays on; the token is not
        /// checked and may be null or empty.
        /// </summary>
        public GetPublishedFirmwareDownloadLinkCommand(int firmwareId, string piaId, string token)
            : base("gateway.api.vendor.example", "https", token)
        {
            // Firmware IDs must be positive; 0 or a negative value throws before any request
            // exists.
            if (firmwareId <= 0)
                throw new ArgumentOutOfRangeException(nameof(firmwareId));
            if (string.IsNullOrEmpty(piaId))
                throw new ArgumentNullException(nameof(piaId));

            _firmwareId = firmwareId;
            _piaId = piaId;
        }

        public override HttpRequestMessage BuildRequest()
        {
            var path = $"/info-ext/pubapi/v2/downloads/link/{_firmwareId}?fileType=BIN&piaId={_piaId}";
            var request = CreateRequest(HttpMethod.Get, path);

            if (!string.IsNullOrEmpty(Token))
            {
                // Replaces the "Token" scheme header that CreateRequest set with the Bearer
                // scheme, using the same token value.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            }

            return request;
        }

        public override async Task<FirmwareDownloadLinkInfo> ProcessResponseAsync(HttpResponseMessage response)
        {
            // A non-success status throws HttpRequestException instead of deserializing an error
            // body.
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<FirmwareDownloadLinkInfo>(body)!;
        }
    }
}
