/*
 * Looks up the newest published version of one product from a remote XML feed.
 * GetLatestPublishedVersionInfoAsync pings the host, downloads the document, parses it and
 * extracts the last matching Version element, returning null as soon as any step fails. Network
 * and XML errors are caught inside their helpers, written to the console and turned into null.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ZalroRia.Utils
{
    public class AcsVersionApiService
    {
        const string updateCheckUriFormat = "https://www.recorder-vendor.example/core/ci/sa/version/quick_version.php";

        public async Task<AcsVersionInfo> GetLatestPublishedVersionInfoAsync()
        {
            if (!await NetworkUtils.CheckForConnectionWithPingAsync("recorder-vendor.example"))
            {
                return null;
            }

            string response = await GetWebResponseAsync(updateCheckUriFormat);

            if (response == null)
            {
                return null;
            }

            var xmlResponse = ParseXmlResponse(response);

            if (xmlResponse == null)
            {
                return null;
            }

            return ParseProductVersionFromApiResponse(xmlResponse);
        }

        /// <summary>
        /// Only WebException is caught here; the response, its stream and the reader are disposed
        /// by the nested using blocks once the body has been read.
        /// </summary>
        private async Task<string> GetWebResponseAsync(string url)
        {
            try
            {
                WebRequest webRequest = WebRequest.Create(url);
                webRequest.Method = "GET";

                WebResponse webResponse = await webRequest.GetResponseAsync();
                using (HttpWebResponse httpResponse = (HttpWebResponse)webResponse)
                using (Stream stream = httpResponse.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    return await reader.ReadToEndAsync();
                }
            }
            catch (WebException webEx)
            {
                Console.WriteLine("Network error: " + webEx.Message);
                return null;
            }
        }

        private XElement ParseXmlResponse(string xmlResponse)
        {
            try
            {
                return XElement.Parse(xmlResponse);
            }
            catch (XmlException xmlEx)
            {
                Console.WriteLine("XML parsing error: " + xmlEx.Message);
                return null;
            }
        }

        /// <summary>
        /// Looks only at Product elements directly under the root whose Name is
        /// TelvonexCameraStation, gathers every Versions/Version beneath them and takes the last in
        /// document order, not the highest number: Version elements for 2.0 then 1.9 yield 1.9.
        /// </summary>
        private AcsVersionInfo ParseProductVersionFromApiResponse(XElement responseXml)
        {
            var productVersions = responseXml.Elements("Product")
                .Where(p => p.Attributes("Name").Any(a => a.Value == "TelvonexCameraStation"))
                .Elements("Versions")
                .Elements("Version").LastOrDefault();

            // When nothing matches, a non-null object with all three values null is returned.
            return new AcsVersionInfo
            {
                VersionNumber = productVersions?.Attributes("Number").FirstOrDefault()?.Value,
                InstallerPath = productVersions?.Attributes("Installer").FirstOrDefault()?.Value,
                ReleaseNotesPath = productVersions?.Attributes("ReleaseNotes").FirstOrDefault()?.Value
            };
        }
    }
}
