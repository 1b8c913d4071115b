using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Log = ZalroRia.Utils.Log;

namespace ZalroRia.SwitchUtils
{
    /// <summary>
    /// Handles protocol negotiation and validation for switch communication.
    /// Determines whether to use HTTP, HTTPS, or HTTPS-relaxed for a given switch.
    /// </summary>
    public class ProtocolResolver
    {
        private readonly Utils.HttpClientFactory _httpClientFactory;
        /// <summary>
        /// Holds "http", "https" or "https-relaxed". It is null until a determination succeeds and
        /// is only written on success.
        /// </summary>
        private string _protocol;
        /// <summary>
        /// Ensures only one probe sequence runs at a time.
        /// </summary>
        private bool _isDeterminingProtocol;
        private readonly object _protocolLock = new object();

        public ProtocolResolver(Utils.HttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        }

        /// <summary>
        /// Validates that the cached protocol is still compatible with the switch.
        /// If not, revalidates by trying different protocols.
        /// </summary>
        /// <param name="ipAddress">Switch IP address</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The negotiated protocol, or null if not compatible</returns>
        public async Task<string> ValidateAndDetermineProtocolAsync(string ipAddress, CancellationToken cancellationToken)
        {
            // A cached protocol is rechecked with a single probe, and a pass keeps it without the
            // full sequence.
            if (!string.IsNullOrEmpty(_protocol))
            {
                // "https-relaxed" is not a URL scheme. It means https with certificate validation
                // turned off.
                var testProtocol = _protocol == "https-relaxed" ? "https" : _protocol;
                var testUrl = $"{testProtocol}://{ipAddress}/api/toolkit/informationabout/";
                bool validateCert = _protocol != "https-relaxed";

                if (await TestApiCallAsync(testUrl, validateCert, cancellationToken))
                {
                    return _protocol;
                }
            }

            // Also logged when nothing was cached yet.
            Log.Debug($"Protocol mismatch for {ipAddress}, revalidating.");

            return await DetermineApiProtocolSafeAsync(ipAddress, cancellationToken);
        }

        /// <summary>
        /// Gets the API protocol for a switch, determining it if needed.
        /// </summary>
        /// <param name="ipAddress">Switch IP address</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The protocol ("http", "https", or "https-relaxed")</returns>
        public async Task<string> GetApiProtocolAsync(string ipAddress, CancellationToken cancellationToken)
        {
            // The lock covers only the cache read; probing happens outside it.
            lock (_protocolLock)
            {
                if (!string.IsNullOrEmpty(_protocol))
                {
                    return _protocol;
                }
            }

            return await DetermineApiProtocolSafeAsync(ipAddress, cancellationToken);
        }

        /// <summary>
        /// Thread-safe protocol determination with guard against concurrent calls.
        /// </summary>
        private async Task<string> DetermineApiProtocolSafeAsync(string ipAddress, CancellationToken cancellationToken)
        {
            lock (_protocolLock)
            {
                // A concurrent caller does not wait. It gets the current cached value, which is
                // null if nothing was determined yet.
                if (_isDeterminingProtocol)
                {
                    return _protocol;
                }
                _isDeterminingProtocol = true;
            }

            try
            {
                var result = await DetermineApiProtocolAsync(ipAddress, cancellationToken);

                lock (_protocolLock)
                {
                    _protocol = result;
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to determine protocol for {ipAddress}: {ex.Message}");
                // Failures, including cancellation thrown by Task.Delay, return null and leave the
                // cached protocol unchanged.
                return null;
            }
            finally
            {
                lock (_protocolLock)
                {
                    // Cleared in finally so a failed run cannot block later determinations.
                    _isDeterminingProtocol = false;
                }
            }
        }

        /// <summary>
        /// Iterative protocol probe: HTTPS with cert validation, HTTPS without,
        /// then HTTP.
        /// </summary>
        private async Task<string> DetermineApiProtocolAsync(string ipAddress, CancellationToken cancellationToken)
        {
            // Strict https goes first, so relaxed is chosen only when validation fails. Plain http
            // is tried last.
            string url = $"https://{ipAddress}/api/toolkit/informationabout/";
            if (await TestApiCallAsync(url, validateCertificate: true, cancellationToken))
            {
                return "https";
            }

            // Cancellation throws here, unlike inside TestApiCallAsync, and ends the sequence.
            await Task.Delay(500, cancellationToken);
            if (await TestApiCallAsync(url, validateCertificate: false, cancellationToken))
            {
                return "https-relaxed";
            }

            await Task.Delay(500, cancellationToken);
            url = $"http://{ipAddress}/api/toolkit/informationabout/";
            // The flag only selects the client; plain http has no certificate to validate.
            if (await TestApiCallAsync(url, validateCertificate: true, cancellationToken))
            {
                return "http";
            }

            Log.Debug($"All protocol probes failed for {ipAddress}, defaulting to https.");
            // Returns https even when every probe failed, so a non-null result does not prove the
            // switch is reachable.
            return "https";
        }

        /// <summary>
        /// Attempts an HTTP call to verify protocol compatibility.
        /// </summary>
        private async Task<bool> TestApiCallAsync(string url, bool validateCertificate, CancellationToken cancellationToken)
        {
            HttpClient httpClient = _httpClientFactory.GetHttpClient(validateCertificate);
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Each probe is capped at 10 s, so a full failed sequence can take about 31 s (3 × 10
            // + 2 × 0.5).
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                using HttpResponseMessage response = await httpClient
                    .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token)
                    .ConfigureAwait(false);
                // Any 2xx passes. Reading headers only means the body is never downloaded.
                return response.IsSuccessStatusCode;
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation also lands here and returns false; the following Task.Delay
                // then throws.
                return false;
            }
            catch (HttpRequestException)
            {
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn($"Unexpected failure probing {url}: {ex.Message}");
                return false;
            }
        }
    }
}
