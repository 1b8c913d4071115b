/*
 * Sends token-authenticated HTTP requests to a switch's REST API and turns the replies into values
 * for the switch page: serial number, firmware version, a localized uptime and a downloaded log
 * file. Each request copies the SecureString token into unmanaged memory only long enough to build
 * a "Token" Authorization header, then zeroes and frees that copy. Single-field reads go through
 * GetFieldFromApiResponse, which wraps SendRequestAsync with a timeout linked to a shared
 * cancellation source. A timeout or failure there calls StopApiPolling, which, when MAC filtering
 * is supported, cancels and replaces that source, stops the static polling timer, restarts reboot
 * detection if it is idle and clears the shared token.
 */
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.Pages;
using ZalroRia.SwitchUtils;
using ZalroRia.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ZalroRia
{
    public class SwitchApiHandler
    {
        private readonly Translations translation = AppInfo.Translation;
        /// <summary>
        /// Shared by every in-flight field request; StopApiPolling cancels it and swaps in a fresh
        /// source, so requests started afterwards do not begin already cancelled.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// This handler owns its own SwitchDataHandler, so the ApiTimerRunning flag that
        /// StopApiPolling checks belongs to this instance.
        /// </summary>
        private readonly SwitchDataHandler _switchDataHandler;
        private readonly TimeUnitsLocalization _timeUnitsLocalization;

        public SwitchApiHandler()
        {
            _switchDataHandler = new SwitchDataHandler();
            _timeUnitsLocalization = new TimeUnitsLocalization();
        }

        /// <summary>
        /// Returns the status and body flattened into one string of the form "Status Code: X,
        /// Response: body", and callers must cut the body back out; a non-success status is
        /// returned the same way, not thrown. A multipart body under the field name "file" is used
        /// only when isFileUpload is set and filePath is non-null, and it wins over jsonData; with
        /// neither, the request has no body. A new HttpClient is created and disposed on each call.
        /// </summary>
        private async Task<string> SendRequestAsync(string url, SecureString secureToken, HttpMethod method, string jsonData = null, string filePath = null, bool isFileUpload = false, CancellationToken cancellationToken = default)
        {
            HttpClient client = new HttpClient(DetermineProtocol.HttpFlagHandler(DetermineProtocol.AllowSelfSigned));
            IntPtr secureStringPtr = IntPtr.Zero;
            HttpRequestMessage request = null;
            HttpResponseMessage response = null;

            try
            {
                // The finally block zeroes and frees this unmanaged copy even when the send throws
                // or is cancelled.
                secureStringPtr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(secureToken);
                request = new HttpRequestMessage(method, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Token", System.Runtime.InteropServices.Marshal.PtrToStringUni(secureStringPtr));

                if (isFileUpload && filePath != null)
                {
                    var form = new MultipartFormDataContent();
                    var fileContent = new ByteArrayContent(System.IO.File.ReadAllBytes(filePath));
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    form.Add(fileContent, "file", System.IO.Path.GetFileName(filePath));
                    request.Content = form;
                }
                else if (!string.IsNullOrEmpty(jsonData))
                {
                    request.Content = new StringContent(jsonData, Encoding.UTF8, "application/json");
                }

                // The token cancels only the send; ReadAsStringAsync below is not given it.
                response = await client.SendAsync(request, cancellationToken);
                string responseBody = await response.Content.ReadAsStringAsync();

                return $"Status Code: {response.StatusCode}, Response: {responseBody}";
            }

            finally
            {
                response?.Dispose();
                request?.Dispose();
                client.Dispose();
                if (secureStringPtr != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(secureStringPtr);
                }
            }
        }

        /// <summary>
        /// Reads fieldName from the first element of a JSON array reply. It returns null while a
        /// reboot is under way, or when the array is empty, the field is missing or empty, or
        /// anything throws.
        /// </summary>
        private async Task<string> GetFieldFromApiResponse(string url, SecureString secureToken, string fieldName, int timeoutInMilliseconds = 10000)
        {
            if (SwitchInstallUtils.Rebooting)
                return null;

            try
            {
                // linkedCts fires when either the local timeout elapses (default 10000 ms, 10 s)
                // or StopApiPolling cancels the shared source, whichever comes first.
                using (var cts = new CancellationTokenSource())
                using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, _cancellationTokenSource.Token))
                {
                    cts.CancelAfter(timeoutInMilliseconds);
                    var response = await SendRequestAsync(url, secureToken, HttpMethod.Get, null, null, false, linkedCts.Token);

                    // Skips the 9 characters of the "Response:" marker and parses the rest as a
                    // JSON array; for "Status Code: OK, Response: [{"uptime":"3600"}]" that gives
                    // one object. A body that is not an array makes JArray.Parse throw, which
                    // falls to the catch below.
                    JArray responseArray = JArray.Parse(response.Substring(response.IndexOf("Response:") + 9).Trim());

                    if (responseArray.Count > 0)
                    {
                        // Only the first array element is read; any further elements are ignored.
                        string value = responseArray[0][fieldName]?.ToString();
                        return string.IsNullOrEmpty(value) ? null : value;
                    }

                    return null;
                }
            }
            catch (OperationCanceledException)
            {
                // Timeout or outside cancellation stops polling just as any other failure does.
                StopApiPolling();
                return null;
            }
            catch
            {
                StopApiPolling();
                return null;
            }
        }

        /// <summary>
        /// Does nothing unless NvrModel.SupportMacFiltering is true. Otherwise it cancels all field
        /// requests using the old source, stops the polling timer and, if this instance's reboot
        /// timer is idle, starts it and refreshes the page cards on the UI thread. Clearing the
        /// token at the end makes IsTokenValid return false until a new token is set.
        /// </summary>
        public void StopApiPolling()
        {
            if (NvrModel.SupportMacFiltering)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource = new CancellationTokenSource();

                // PollingTimer is static and stays null until StartApiPolling has run once.
                SwitchDataHandler.PollingTimer.Stop();

                if (!_switchDataHandler.ApiTimerRunning)
                {
                    _switchDataHandler.SwitchApiTimer();

                    // Invoke runs the card refresh on the UI thread, because this method can be
                    // reached from a request continuation.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        SwitchPage.AddCardProperties();
                    });
                }

                SwitchTokenManager.SecureToken.Clear();
            }
        }

        /// <summary>
        /// Returns a new HttpClient that the caller owns and disposes; its default headers carry
        /// the token and accept JSON. The unmanaged token copy is zeroed and freed before
        /// returning, while the header keeps its own string.
        /// </summary>
        private HttpClient SetupHttpClient(SecureString secureToken)
        {
            HttpClient httpClient = new HttpClient(DetermineProtocol.HttpFlagHandler(DetermineProtocol.AllowSelfSigned));

            // Set up authorization
            IntPtr secureStringPtr = IntPtr.Zero;
            try
            {
                secureStringPtr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(secureToken);
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", System.Runtime.InteropServices.Marshal.PtrToStringUni(secureStringPtr));
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            }

            finally
            {
                if (secureStringPtr != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(secureStringPtr);
                }
            }

            return httpClient;
        }

        /// <summary>
        /// API Handler for getting serial number.
        /// </summary>
        public async Task<string> GetSerialNumber(string url, SecureString secureToken)
        {
            // A null from the helper, whether from failure, reboot or a missing field, is passed
            // on as null.
            string serialNumber = await GetFieldFromApiResponse(url, secureToken, "serial_number");
            return !string.IsNullOrEmpty(serialNumber) ? serialNumber : null;
        }

        /// <summary>
        /// API Handler for getting firmware version.
        /// </summary>
        public async Task<string> GetFirmwareVersion(string url, SecureString secureToken)
        {
            string firmwareVersion = await GetFieldFromApiResponse(url, secureToken, "version");
            return !string.IsNullOrEmpty(firmwareVersion) ? firmwareVersion : null;
        }

        /// <summary>
        /// API Handler for getting switch uptime.
        /// </summary>
        public async Task<string> GetSwitchUpTime(string url, SecureString secureToken)
        {
            string uptimeString = await GetFieldFromApiResponse(url, secureToken, "uptime");

            // The field is read as seconds, so "3600" becomes a one-hour TimeSpan before
            // localization. TryParse uses the current culture.
            if (!string.IsNullOrEmpty(uptimeString) && double.TryParse(uptimeString, out double uptimeInSeconds))
            {
                TimeSpan timeSpan = TimeSpan.FromSeconds(uptimeInSeconds);
                return _timeUnitsLocalization.GetLocalizedTimeSpan(timeSpan, Utils.LanguageUtils.Language);
            }

            // A missing, empty or unparsable value is shown as a localized zero duration rather
            // than returning null.
            TimeSpan nullPlaceholder = new TimeSpan(0, 0, 0, 0);
            return _timeUnitsLocalization.GetLocalizedTimeSpan(nullPlaceholder, Utils.LanguageUtils.Language);
        }

        /// <summary>
        /// API Handler for downloading logs.
        /// </summary>
        public async Task GetLogs(string url, SecureString secureToken)
        {
            // The button stays disabled for the whole download and is re-enabled in finally,
            // whether or not the download succeeds.
            SwitchPage.SystemLogCardControl.IsButtonEnabled = false;

            try
            {
                using (HttpClient client = SetupHttpClient(secureToken))
                {
                    var response = await client.GetAsync(url);
                    // A non-success status throws here and is reported by the catch in a message
                    // box.
                    response.EnsureSuccessStatusCode();

                    // Quotes around the Content-Disposition name are trimmed, and Path.GetFileName
                    // drops any directory parts, so "a/b/x.log" becomes "x.log".
                    string fileName = System.IO.Path.GetFileName(response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? string.Empty);
                    // A missing name, or one made only of dots such as "..", falls back to
                    // logs.txt.
                    if (string.IsNullOrWhiteSpace(fileName) || fileName.Trim('.').Length == 0)
                    {
                        fileName = "logs.txt";
                    }
                    string downloadsPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", fileName);

                    byte[] fileBytes = await response.Content.ReadAsByteArrayAsync();
                    // An existing file with the same name in Downloads is overwritten.
                    System.IO.File.WriteAllBytes(downloadsPath, fileBytes);
                    UIManager.MessageBox(translation.SwitchPage.ExportPrompt + downloadsPath);
                }
            }
            catch (Exception ex)
            {
                UIManager.MessageBox("An error occurred while downloading the logs: " + ex.Message);
            }
            finally
            {
                SwitchPage.SystemLogCardControl.IsButtonEnabled = true;
            }
        }
    }
}
