/*
 * Downloads the device's text system report with a token-authenticated GET and returns its raw
 * bytes together with a file name.
 */
using ZalroRia.SwitchUtils.Interfaces;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    public class GetLogsCommand : BaseApiCommand<FileDownloadResult>
    {
        public GetLogsCommand(string ipAddress, string protocol, string token) 
            : base(ipAddress, protocol, token)
        {
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException(nameof(token));
        }

        public override HttpRequestMessage BuildRequest() => 
            CreateRequest(HttpMethod.Get, "/api/telvonex_center/system_report/?type=txt");

        public override async Task<FileDownloadResult> ProcessResponseAsync(HttpResponseMessage response)
        {
            // Throws HttpRequestException on a non-success status before any content is read, so
            // an error body is never returned as a log file.
            response.EnsureSuccessStatusCode();
            
            string fileName = "logs.txt";
            
            var contentDisposition = response.Content.Headers.ContentDisposition;
            if (contentDisposition != null && !string.IsNullOrEmpty(contentDisposition.FileName))
            {
                // Surrounding quotes are stripped: a header file name of "\"report.txt\"" becomes
                // report.txt. Without a usable header, the default name is kept.
                fileName = contentDisposition.FileName.Trim('"');
            }

            var content = await response.Content.ReadAsByteArrayAsync();
            return new FileDownloadResult(fileName, content);
        }
    }
}
