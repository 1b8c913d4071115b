/*
 * Probes the switch's information endpoint at SwitchUserControl.LastKnownSwitchIP to choose the
 * scheme for later requests, and records the result in the static Protocol and AllowSelfSigned
 * fields. The probes run in this order: HTTPS with normal certificate validation, HTTPS that also
 * accepts self-signed certificates, then plain HTTP. The first success wins. HttpFlagHandler
 * builds the matching handler, and the authorization and install code reuse it through
 * AllowSelfSigned.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ZalroRia.Configuration;
using ZalroRia.Controls;

namespace ZalroRia.SwitchUtils
{

    class DetermineProtocol
    {
        /// <summary>
        /// Read by other classes when they build an HttpClient. It becomes true only when the
        /// strict HTTPS probe fails and the relaxed one succeeds; the HTTP branch leaves it as it
        /// was.
        /// </summary>
        public static bool AllowSelfSigned; // default = false
        public static string Protocol;
        public static async Task<string> DetermineProtocolAsync()
        {
            string httpsUrl = $"https://{SwitchUserControl.LastKnownSwitchIP}/api/toolkit/informationabout/";
            string httpUrl = $"http://{SwitchUserControl.LastKnownSwitchIP}/api/toolkit/informationabout/";

            // making sure app doesn't freeze because connection issues faced
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));

            // All three probes share one 10-second token, so the limit covers the whole sequence
            // rather than each attempt. After the token fires, each remaining probe returns false
            // at once.
            try
            {
                if (await IsUrlAccessibleAsync(httpsUrl, false, cts.Token))
                {
                    Protocol = "https://";
                    AllowSelfSigned = false;
                    return (Protocol);
                }
                
                if (await IsUrlAccessibleAsync(httpsUrl, true, cts.Token))
                {
                    Protocol = "https://";
                    AllowSelfSigned = true;
                    return (Protocol);
                }
                
                if (await IsUrlAccessibleAsync(httpUrl, true, cts.Token))
                {
                    Protocol = "http://";
                    return (Protocol);
                }
            }
            catch (TaskCanceledException) { return null; }
            catch { return null; }

            // Reached when no probe succeeds. Protocol and AllowSelfSigned keep their previous
            // values, but the caller receives null.
            return null;
        }

        public static async Task<bool> IsUrlAccessibleAsync(string url, bool selfSigned, System.Threading.CancellationToken cancellationToken)
        {
            using var httpClient = new HttpClient(HttpFlagHandler(selfSigned));
            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(url, cancellationToken);
                // Only a 2xx status counts as accessible. Any exception, including cancellation
                // and TLS handshake failure, makes the method return false.
                return response.IsSuccessStatusCode;
            }
            catch (TaskCanceledException) { return false; }
            catch { return false; }
        }

        public static HttpClientHandler HttpFlagHandler(bool allowSelfSigned)
        {
            var httpClientHandler = new HttpClientHandler();

            if (allowSelfSigned)
            {
                // Accept self-signed certificates
                httpClientHandler.ServerCertificateCustomValidationCallback =
                    (HttpRequestMessage sender, X509Certificate2 cert, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
                    {
                        // A certificate whose subject equals its issuer is accepted whatever
                        // sslPolicyErrors reports. Every other certificate passes only when normal
                        // validation found no errors.
                        if (cert.Subject == cert.Issuer)
                            return true;  // It's self-signed

                        // All other cases rely on the regular validation result
                        return sslPolicyErrors == SslPolicyErrors.None;
                    };
            }
            // With allowSelfSigned false, the handler keeps the default certificate validation.
            return httpClientHandler;
        }
    }
}
