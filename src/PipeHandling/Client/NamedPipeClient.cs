using ZalroRia.PipeHandling.Configuration;
using ZalroRia.PipeHandling.Protocol;
using ZalroRia.PipeHandling.Security;
using ZalroRia.Utils;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;

namespace ZalroRia.PipeHandling.Client;

/// <summary>
/// Named pipe client implementation for connecting to tray application.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="NamedPipeClient{TRequest, TResponse}"/> class.
/// </remarks>
/// <param name="options">Named pipe configuration options.</param>
/// <param name="authService">Authentication service.</param>
/// <param name="parentProcessId">Optional parent process ID for watchdog monitoring.</param>
public sealed class NamedPipeClient<TRequest, TResponse>(
    NamedPipeOptions options,
    IPipeAuthenticationService authService,
    int? parentProcessId) : INamedPipeClient<TRequest, TResponse>, IDisposable {
    private readonly NamedPipeOptions _options = options ?? throw new ArgumentNullException(nameof(options));
    private readonly IPipeAuthenticationService _authService = authService ?? throw new ArgumentNullException(nameof(authService));
    private readonly int? _parentProcessId = parentProcessId;
    private NamedPipeClientStream? _pipeClient;
    private CancellationTokenSource? _watchdogCts;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="NamedPipeClient{TRequest, TResponse}"/> class without parent process monitoring.
    /// </summary>
    /// <param name="options">Named pipe configuration options.</param>
    /// <param name="authService">Authentication service.</param>
    public NamedPipeClient(NamedPipeOptions options, IPipeAuthenticationService authService)
        : this(options, authService, null) {
    }

    /// <inheritdoc/>
    public async Task<TRequest> ReceiveRequestAndSendResponseAsync(
        Func<TRequest, TResponse> requestHandler,
        string authToken,
        CancellationToken cancellationToken) {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Initialize watchdog timeout
        var watchdogTimeout = _options.WatchdogTimeout;
        // The watchdog starts before connecting, so connect, receive, handler and send together
        // must finish within WatchdogTimeout.
        _watchdogCts = new CancellationTokenSource(watchdogTimeout);
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _watchdogCts.Token);

        try {
            // Start parent process monitoring if parent PID is provided
            if (_parentProcessId.HasValue) {
                // The monitor runs unawaited and catches its own exceptions; it stops when
                // linkedCts is cancelled or disposed in the finally block.
                _ = MonitorParentProcessAsync(_parentProcessId.Value, linkedCts);
            }

            try {
                // Connect with retries and exponential backoff
                await ConnectWithRetryAsync(linkedCts.Token).ConfigureAwait(false);

                // Receive request
                var requestMessage = await PipeMessageHelper.ReceiveMessageAsync<TRequest>(
                    _pipeClient!, authToken, _authService, _options, linkedCts.Token).ConfigureAwait(false);

                // Process request
                var response = requestHandler(requestMessage.Payload);

                // Send response
                await PipeMessageHelper.SendMessageAsync(
                    _pipeClient!, response, authToken, _authService, _options, linkedCts.Token).ConfigureAwait(false);

                // The handled request is returned only after the response was written, so callers
                // never see a request whose answer failed to send.
                return requestMessage.Payload;
            }
            catch (OperationCanceledException) when (_watchdogCts.IsCancellationRequested) {
                // Watchdog timeout occurred
                Log.Error("Pipe client: Watchdog timeout - terminating");
                throw new TimeoutException("Pipe client watchdog timeout exceeded");
            }
        }
        finally {
            linkedCts?.Dispose();
        }
    }

    private async Task ConnectWithRetryAsync(CancellationToken cancellationToken) {
        var overallStopwatch = Stopwatch.StartNew();
        var maxOverallConnectTime = _options.ConnectionTimeout;

        TimeSpan retryDelay = _options.InitialRetryDelay;
        Exception? lastException = null;

        // Attempt numbering starts at 1, so MaxClientRetryAttempts is the total number of connects
        // tried; a value of zero or less skips the loop and ends in the IOException below with no
        // inner exception.
        for (int attempt = 1; attempt <= _options.MaxClientRetryAttempts; attempt++) {
            // The overall ConnectionTimeout window is shared by every attempt and by the backoff
            // delays, so later attempts get less time; with a 10s window and 7s already spent, the
            // next connect may wait only 3s.
            TimeSpan remaining = maxOverallConnectTime - overallStopwatch.Elapsed;
            if (remaining <= TimeSpan.Zero) {
                throw new TimeoutException(
                    $"Pipe connection timed out after {maxOverallConnectTime.TotalSeconds:F0}s. Pipe='{_options.PipeName}'.",
                    lastException);
            }

            NamedPipeClientStream? candidatePipe = null;
            try {
                candidatePipe = new NamedPipeClientStream(
                    ".",
                    _options.PipeName,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous,
                    TokenImpersonationLevel.None);

                // Ensure each attempt respects the overall connect timeout window.
                using var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Bounding the connect by the remaining window means a hanging ConnectAsync cannot
                // outlast the overall limit; this per-attempt cancel is told apart from caller or
                // watchdog cancellation in the first catch below.
                connectionCts.CancelAfter(remaining);
                await candidatePipe.ConnectAsync(connectionCts.Token).ConfigureAwait(false);

                // Dispose old pipe client if it exists before assigning new one
                try {
                    _pipeClient?.Dispose();
                } catch (Exception ex) {
                    Log.Debug($"Pipe dispose (old instance) failed: {ex.GetType().Name}: {ex.Message}");
                }

                _pipeClient = candidatePipe;
                // Clearing the local hands ownership to the field, so the finally block does not
                // dispose the pipe that was just connected.
                candidatePipe = null;

                return; // Success
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested) {
                // Connection attempt timed out (either per-iteration or overall), retry if possible.
                lastException = ex;
                if (attempt == _options.MaxClientRetryAttempts) {
                    throw new TimeoutException(
                        $"Pipe connection timed out after {maxOverallConnectTime.TotalSeconds:F0}s. Pipe='{_options.PipeName}'.",
                        ex);
                }
            }
            catch (OperationCanceledException) {
                // Caller, watchdog or parent-exit cancellation is not retried; it reaches
                // ReceiveRequestAndSendResponseAsync, where only watchdog expiry becomes a
                // TimeoutException.
                throw;
            }
            catch (Exception ex) {
                lastException = ex;
                if (attempt == _options.MaxClientRetryAttempts) {
                    throw new IOException(
                        $"Pipe connection failed after {attempt} attempts. Pipe='{_options.PipeName}'.",
                        ex);
                }

                Log.Debug(
                    $"Pipe connection attempt {attempt} failed. Pipe='{_options.PipeName}'. {ex.GetType().Name}: {ex.Message}");
            }
            finally {
                // Ensure the failed pipe instance is disposed before retry
                if (candidatePipe != null) {
                    try {
                        candidatePipe.Dispose();
                    } catch (Exception ex) {
                        Log.Debug($"Pipe dispose (failed attempt) failed: {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }

            // Wait before retry with exponential backoff (except on last attempt)
            if (attempt < _options.MaxClientRetryAttempts) {
                await Task.Delay(retryDelay, cancellationToken).ConfigureAwait(false);
                // The delay doubles and is capped at MaxRetryDelay; with 100ms initial and 1s cap
                // the waits run 100, 200, 400, 800, 1000, 1000ms.
                retryDelay = TimeSpan.FromMilliseconds(
                    Math.Min(retryDelay.TotalMilliseconds * 2.0, _options.MaxRetryDelay.TotalMilliseconds));
            }
        }

        throw new IOException(
            $"Pipe connection failed after {_options.MaxClientRetryAttempts} attempts. Pipe='{_options.PipeName}'.",
            lastException);
    }

    private async Task MonitorParentProcessAsync(int parentPid, CancellationTokenSource linkedCts) {
        try {
            using var parentProcess = Process.GetProcessById(parentPid);
            Log.Info($"Watchdog: Monitoring parent process {parentPid}");

            while (!linkedCts.Token.IsCancellationRequested) {
                // Polling once per second means a parent exit is noticed up to about a second
                // late; the delay also ends early when the linked token is cancelled.
                await Task.Delay(1000, linkedCts.Token).ConfigureAwait(false);

                if (parentProcess.HasExited) {
                    Log.Warn("Pipe client: Parent terminated - shutting down");
                    // Cancelling the shared linked source stops the pending connect, read or write
                    // in the main call, which then surfaces an OperationCanceledException rather
                    // than a TimeoutException.
                    linkedCts.Cancel();
                    return;
                }
            }
        } catch (ArgumentException) {
            // Parent process doesn't exist, treat as exited
            Log.Warn("Pipe client: Parent not found - shutting down");
            linkedCts.Cancel();
        } catch (OperationCanceledException) {
            // Normal cancellation - watchdog timeout or parent monitoring cancelled
        } catch (ObjectDisposedException) {
            // Linked source was disposed after the request finished; monitoring ends
        } catch (Exception ex) {
            // Unexpected exception in parent monitoring - log and cancel
            Log.Error($"Watchdog monitoring failed unexpectedly: {ex.GetType().Name}: {ex.Message}");
            linkedCts.Cancel();
        }
    }

    public void Dispose() {
        if (_disposed) {
            return;
        }

        // Setting the flag first makes repeated Dispose calls return at once.
        _disposed = true;

        // Defensive: ignore concurrent-access and already-disposed errors — dispose must never throw
        try {
            // Cancelling before disposing wakes any code still waiting on the watchdog token
            // instead of leaving it blocked.
            _watchdogCts?.Cancel();
        } catch {
        }
        try {
            _watchdogCts?.Dispose();
        } catch {
        }
        try {
            _pipeClient?.Dispose();
        } catch {
        }
    }
}
