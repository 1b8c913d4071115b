/*
 * Checks whether the switch still accepts the current token by sending an authorised GET to a
 * status endpoint. The token comes from memory first, and only when that is empty and the NVR
 * model supports persistent login is it loaded from persisted storage. A 401 or 403 asks the token
 * manager to clear the persisted token that was sent. Any other outcome gives true only for a
 * success status.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ZalroRia.DataModels;
using ZalroRia.Utils;
using Log = ZalroRia.Utils.Log;

namespace ZalroRia.SwitchUtils
{
    /// <summary>
    /// Verifies whether the cached auth token (in-memory first, then Credential
    /// Manager when the NVR supports persistence) is still accepted by the switch.
    /// </summary>
    public class SwitchAuthenticationChecker
    {
        private readonly Utils.HttpClientFactory _httpClientFactory;
        private readonly TokenManager _tokenManager;

        public SwitchAuthenticationChecker(Utils.HttpClientFactory httpClientFactory, TokenManager tokenManager)
        {
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            _tokenManager = tokenManager ?? throw new ArgumentNullException(nameof(tokenManager));
        }

        public async Task<bool> CheckAuthenticationAsync(string ipAddress, string protocol, CancellationToken cancellationToken)
        {
            string token = _tokenManager.GetTokenAsStringTransient();
            if (string.IsNullOrEmpty(token))
            {
                if (!NvrModel.SupportsPersistentSwitchLogin)
                {
                    return false;
                }
                // A failed load, or a load that still yields no token, reports not authenticated
                // without any network call.
                if (!_tokenManager.LoadPersistedToken())
                {
                    return false;
                }
                token = _tokenManager.GetTokenAsStringTransient();
                if (string.IsNullOrEmpty(token))
                {
                    return false;
                }
            }

            // protocol must not be null. "https-relaxed", in any letter case, becomes an https URL
            // with certificate checks turned off, while a value such as "http" keeps its scheme
            // and keeps validation on.
            bool validateCert = !protocol.Equals("https-relaxed", StringComparison.OrdinalIgnoreCase);
            string effectiveProtocol = protocol.Equals("https-relaxed", StringComparison.OrdinalIgnoreCase) ? "https" : protocol;
            string url = $"{effectiveProtocol}://{ipAddress}/api/toolkit/informationgeneralstatic/?format=json";

            HttpClient httpClient = _httpClientFactory.GetHttpClient(validateCert);
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Token", token);

            string sentToken = token;

            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // This is a fixed 10-second limit; the checker has no per-call timeout the way the
            // command executor does.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                using HttpResponseMessage response = await httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token)
                    .ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    // Passes the exact token that was sent, so the clearing is tied to that token.
                    // If clearing fails, this is only logged and the result is still false.
                    if (!_tokenManager.ClearPersistedTokenIfCurrent(sentToken, out _))
                    {
                        Log.Warn("Credential Manager could not remove the rejected switch token.");
                    }
                    return false;
                }

                // Other non-success codes, such as 500, return false but leave the stored token
                // alone.
                return response.IsSuccessStatusCode;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only cancellation by the timer is caught here; cancellation of the caller's
                // token propagates to the caller.
                Log.Debug("Auth check timed out.");
                return false;
            }
            catch (System.IO.IOException ioEx)
            {
                Log.Debug($"Auth check connection reset: {ioEx.GetBaseException().Message}");
                return false;
            }
            catch (HttpRequestException httpEx)
            {
                Log.Debug($"Auth check transport failure: {httpEx.GetBaseException().Message}");
                return false;
            }
        }
    }
}
