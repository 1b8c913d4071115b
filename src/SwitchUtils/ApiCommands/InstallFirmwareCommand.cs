using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;


namespace ZalroRia.SwitchUtils.ApiCommands
{
    /// <summary>
    /// API command to install firmware to the switch
    /// </summary>
    public class InstallFirmwareCommand : BaseApiCommand<bool>
    {
        private readonly string _filePath;

        /// <summary>
        /// Creates a new instance of InstallFirmwareCommand
        /// </summary>
        /// <param name="ipAddress">The IP address of the device</param>
        /// <param name="protocol">The protocol to use (http or https)</param>
        /// <param name="token">The authentication token</param>
        /// <param name="filePath">The path to the firmware file</param>
        public InstallFirmwareCommand(string ipAddress, string protocol, string? token, string filePath)
            : base(ipAddress, protocol, token)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            _filePath = filePath;
        }

        /// <summary>
        /// The longer timeout for uploading a firmware file
        /// </summary>
        public override TimeSpan? Timeout => TimeSpan.FromMinutes(2);

        public override HttpRequestMessage BuildRequest()
        {
            // The URL is built directly instead of through CreateRequest, because the request
            // needs multipart content and its own authorization scheme.
            var apiUrl = GetScheme() + "://" + IpAddress + "/api/software_center/firmware/";
            var request = new HttpRequestMessage(HttpMethod.Post, apiUrl);

            var formData = new MultipartFormDataContent();
            // The file is opened when the request is built, so a missing or locked file throws
            // from BuildRequest, before anything is sent.
            var fileStream = File.OpenRead(_filePath);
            var fileContent = new StreamContent(fileStream);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Name and file name are wrapped in quotes so the multipart header carries quoted
            // values.
            fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "\"file\"",
                FileName = "\"" + Path.GetFileName(_filePath) + "\""
            };

            formData.Add(fileContent, "file", Path.GetFileName(_filePath));

            request.Content = formData;

            // This uses the "Token" scheme, unlike the "Bearer" scheme of the firmware gateway
            // command.
            if (!string.IsNullOrEmpty(Token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Token", Token);

            return request;
        }

        public override async Task<bool> ProcessResponseAsync(HttpResponseMessage response)
        {
            // A failed status throws here, so a false result is never returned; failures reach the
            // caller as exceptions.
            response.EnsureSuccessStatusCode();
            return response.IsSuccessStatusCode;
        }
    }
}
