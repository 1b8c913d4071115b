/*
 * Asks a public firmware API for the newest published firmware for NvrModel.PiaId and returns its
 * version, download path, hash and release-notes path. The query asks for one item sorted by
 * version in descending order, so the first element of content is the latest. The method returns
 * null when content is missing or empty, or when the request fails; an HttpRequestException also
 * shows a message box.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using ZalroRia.DataModels;
using ZalroRia.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalroRia.Controls;
using ZalroRia.Configuration;
using System.Windows;

namespace ZalroRia.SwitchUtils
{
    public class SwitchPubToolApiService
    {
        public static async Task<SwitchVersionInfo> GetPublishedSwitchInfoFromApi()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var url = $"https://gateway.api.contoso.example/info-ext/pubapi/v2/firmwares?page=0&size=1&sortDirection=DESC&sortField=version&piaId={NvrModel.PiaId.ToString()}&published=true";
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer  YOUR_PIA_API_KEY");
                    // GetStringAsync throws HttpRequestException on a non-success status, and the
                    // catch below turns that into the message box and a null result.
                    var jsonResult = JObject.Parse(await client.GetStringAsync(url));

                    if (jsonResult["content"] != null && jsonResult["content"].HasValues)
                    {
                        var versionInfo = JsonConvert.DeserializeObject<SwitchVersionInfo>(jsonResult["content"].First.ToString());
                        // Only these four fields are carried into the returned instance.
                        return new SwitchVersionInfo
                        {
                            Version = versionInfo.Version,
                            Path = versionInfo.Path,
                            Hash = versionInfo.Hash,
                            ReleaseNotesPath = versionInfo.ReleaseNotesPath
                        };
                    }
                }
            }
            catch(HttpRequestException){
                UIManager.MessageBox(
                "Unable to fetch information about available updates. Restart the application in a few minutes to try again. Contact Contoso support if the issue persists", 
                "", 
                MessageBoxButton.OK,
                CustomMessageBoxWindow.MessageBoxIcon.Collapsed);
            }

            return null;
        }
    }
}
