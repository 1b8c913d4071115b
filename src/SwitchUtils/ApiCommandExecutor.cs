/*
 * Runs API commands against a switch. Each command supplies its request, its certificate setting,
 * an optional timeout and its response parsing, and the executor sends the request under a linked
 * timeout and maps the outcome to a success or failure result. ExecuteCommandAsync is a thin
 * wrapper that takes the value out of ExecuteCommandWithDetailsAsync. Transport errors, timeouts
 * and caller cancellation are logged or turned into failures rather than thrown, so only a null
 * command makes the executor throw.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZalroRia.SwitchUtils.Interfaces;
using Log = ZalroRia.Utils.Log;

namespace ZalroRia.SwitchUtils
{
    /// <summary>
    /// Shared executor for API commands.
    /// Keeps command definitions small and consistent across operations.
    /// </summary>
    public class ApiCommandExecutor
    {
        /// <summary>
        /// Used when a command gives no timeout, or gives zero or a negative value other than
        /// infinite.
        /// </summary>
        private static readonly TimeSpan DefaultCommandTimeout = TimeSpan.FromSeconds(10);
        private readonly Utils.HttpClientFactory _httpClientFactory;

        public ApiCommandExecutor(Utils.HttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        }

        /// <summary>
        /// Failures are not thrown here: the caller gets the Value of the failure result and the
        /// failure message is dropped, so use the detailed overload when the reason matters.
        /// </summary>
        public async Task<TResponse> ExecuteCommandAsync<TResponse>(
            IApiCommand<TResponse> command,
            CancellationToken cancellationToken = default)
        {
            return (await ExecuteCommandWithDetailsAsync(command, cancellationToken)).Value;
        }

        public async Task<ApiCommandExecutionResult<TResponse>> ExecuteCommandWithDetailsAsync<TResponse>(
            IApiCommand<TResponse> command,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(command);

            string commandName = command.GetType().Name;

            try
            {
                HttpClient httpClient = _httpClientFactory.GetHttpClient(command.ValidateCertificate);
                using HttpRequestMessage request = command.BuildRequest();

                // The linked source fires on either the caller's token or the timer, and the catch
                // filters below tell the two apart by looking only at the caller's token.
                TimeSpan effectiveTimeout = GetEffectiveTimeout(command);
                using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                if (effectiveTimeout != Timeout.InfiniteTimeSpan)
                {
                    timeoutCts.CancelAfter(effectiveTimeout);
                }

                using HttpResponseMessage response = await httpClient.SendAsync(request, timeoutCts.Token);
                // The response goes to the command whatever its status code, because the executor
                // does not check for success itself.
                TResponse value = await command.ProcessResponseAsync(response);
                return ApiCommandExecutionResult<TResponse>.Success(value);
            }
            catch (TaskCanceledException timeoutException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached for a TaskCanceledException while the caller's token is not cancelled,
                // which means the linked timer or the client's own timeout fired.
                Log.Error($"API command '{commandName}' failed. Detail: The request timed out while waiting for the switch. Message: {timeoutException.Message}");
                return ApiCommandExecutionResult<TResponse>.Failure("The request timed out while waiting for the switch.");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return ApiCommandExecutionResult<TResponse>.Failure("The request was cancelled.");
            }
            catch (HttpRequestException httpException)
            {
                // StatusCode is set only when the exception carries a response status; for
                // example, 503 gives "HTTP error 503 during switch communication.", while a
                // connection failure gets the generic text.
                string errorDetail = httpException.StatusCode.HasValue
                    ? $"HTTP error {(int)httpException.StatusCode.Value} during switch communication."
                    : "Could not communicate with the switch.";

                Log.Error($"API command '{commandName}' failed. Detail: {errorDetail} Message: {httpException.Message}");
                return ApiCommandExecutionResult<TResponse>.Failure(errorDetail);
            }
            catch (Exception ex)
            {
                Log.Error($"API command '{commandName}' failed. Detail: Unexpected error while communicating with the switch. Message: {ex.Message}");
                return ApiCommandExecutionResult<TResponse>.Failure("Unexpected error while communicating with the switch.");
            }
        }

        private static TimeSpan GetEffectiveTimeout<TResponse>(IApiCommand<TResponse> command)
        {
            TimeSpan timeout = command.Timeout ?? DefaultCommandTimeout;

            // InfiniteTimeSpan is negative (-1 ms), so it must be returned before the positive
            // check. For example, null gives 10 s, Zero or -5 s give 10 s, and 30 s stays 30 s.
            if (timeout == Timeout.InfiniteTimeSpan)
            {
                return timeout;
            }

            return timeout > TimeSpan.Zero ? timeout : DefaultCommandTimeout;
        }
    }
}
