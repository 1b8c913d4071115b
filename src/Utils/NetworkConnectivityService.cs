using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.Utils
{
    /// <summary>
    /// Monitors internet connectivity using an HTTP 204 probe.
    /// The initial result is set by <see cref="InitializeAsync"/>;
    /// subsequent changes arrive via <see cref="InternetAvailabilityChanged"/>.
    ///
    /// NetworkChange.NetworkAddressChanged is used only as a trigger to schedule a re-probe —
    /// it is never treated as a proof of internet availability.
    ///
    /// Probe endpoint: https://connectivitycheck.gstatic.com/generate_204
    ///   Redirects are not followed.
    ///   Requests time out after 3 seconds.
    /// </summary>
    internal sealed class NetworkConnectivityService : INetworkConnectivityService, IDisposable
    {
        private static readonly Uri DefaultProbeUrl = new Uri("https://connectivitycheck.gstatic.com/generate_204");
        /// <summary>
        /// The same span bounds both HttpClient.Timeout and the handler's ConnectTimeout, so one
        /// probe never runs past about 3 seconds in total.
        /// </summary>
        private static readonly TimeSpan DefaultHttpTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Bursts of address-change events closer together than this collapse into a single probe,
        /// because each event cancels the pending delay.
        /// </summary>
        internal static readonly TimeSpan DefaultDebounceDelay = TimeSpan.FromMilliseconds(500);
        
        private readonly HttpClient _httpClient;
        private readonly Uri _probeUrl;
        private readonly TimeSpan _debounceDelay;
        private readonly TimeProvider _timeProvider;
        private readonly Func<bool> _isNetworkAvailable;
        
        // All fields below are guarded by _stateLock.
        private readonly object _stateLock = new();
        private CancellationTokenSource _debounceCts;
        /// <summary>
        /// Increases by one on every BeginNewProbe call; a probe may commit only while this still
        /// equals the value it was given.
        /// </summary>
        private long _generation;
        private bool _isInternetAvailable;
        private bool _initialized;
        /// <summary>
        /// Volatile so the lock-free checks in InitializeAsync and OnNetworkAddressChanged see a
        /// Dispose from another thread; writes still happen under _stateLock.
        /// </summary>
        private volatile bool _disposed;

        /// <summary>Current probe result. Initial value is false until the first probe completes.</summary>
        public bool IsInternetAvailable
        {
            get { lock (_stateLock) { return _isInternetAvailable; } }
        }

        /// <summary>
        /// Raised (from a thread-pool thread) whenever the probed internet availability changes,
        /// including a change caused by the initial probe in <see cref="InitializeAsync"/>. Subscribers must
        /// dispatch to the UI thread if they touch WPF objects.
        /// </summary>
        public event EventHandler<bool> InternetAvailabilityChanged;

        /// <summary>Creates a connectivity service with default HTTP and debounce settings.</summary>
        public NetworkConnectivityService()
            : this(CreateDefaultHandler(), disposeHandler: true, TimeProvider.System, NetworkInterface.GetIsNetworkAvailable)
        {
        }

        /// <summary>
        /// The handler, clock and link check are parameters so a caller can replace them;
        /// disposeHandler decides whether disposing the HttpClient also disposes the handler.
        /// </summary>
        internal NetworkConnectivityService(
            HttpMessageHandler handler,
            bool disposeHandler,
            TimeProvider timeProvider,
            Func<bool> isNetworkAvailable)
        {
            ArgumentNullException.ThrowIfNull(handler);
            ArgumentNullException.ThrowIfNull(timeProvider);
            ArgumentNullException.ThrowIfNull(isNetworkAvailable);

            _probeUrl = DefaultProbeUrl;
            _debounceDelay = DefaultDebounceDelay;
            _timeProvider = timeProvider;
            _isNetworkAvailable = isNetworkAvailable;
            _httpClient = new HttpClient(handler, disposeHandler)
            {
                Timeout = DefaultHttpTimeout
            };
        }

        /// <summary>
        /// Connections are recycled every 2 minutes so a probe after a network change does not keep
        /// reusing a socket bound to the old route or DNS answer.
        /// </summary>
        private static SocketsHttpHandler CreateDefaultHandler() => new()
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
            ConnectTimeout = DefaultHttpTimeout,
            AllowAutoRedirect = false,
            // The default SocketsHttpHandler.DefaultProxyCredentials is null, which leaves the
            // request unauthenticated and causes any authenticating proxy to return 407,
            // silently marking the app offline. Passing the process identity's credentials lets
            // such proxies authenticate the probe.
            DefaultProxyCredentials = CredentialCache.DefaultCredentials
        };

        /// <summary>Starts listening for network changes and runs the initial connectivity probe.</summary>
        public async Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            // Session is over once disposed — no initial probe should be started against a disposed client.
            ObjectDisposedException.ThrowIf(_disposed, this);

            // _initialized ensures only one subscription exists, even if InitializeAsync is called
            // more than once (Dispose unregisters unconditionally, so a second InitializeAsync
            // without this guard would leave the handler registered after Dispose).
            bool needsSubscribe = false;
            lock (_stateLock)
            {
                if (!_initialized)
                {
                    _initialized = true;
                    needsSubscribe = true;
                }
            }

            // Subscribing outside the lock keeps the event registration from running while
            // _stateLock is held.
            if (needsSubscribe)
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            
            // Retry if an OnNetworkAddressChanged event preempts this probe before it commits
            // (BeginNewProbe cancels and replaces _debounceCts; the token we hold then cancels).
            // Because the subscription is now registered, the network-change event may have
            // invalidated the probe loop while we were checking internet connectivity.
            // Without this retry, the VM is stuck false with no fallback.
            while (true)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
            
                CancellationTokenSource cts;
                // Each attempt takes a fresh generation and token, which also cancels any
                // debounced probe still pending.
                long generation = BeginNewProbe(out cts);
            
                try
                {
                    // The linked token cancels on either a newer probe or the caller's token, so
                    // both end the wait the same way.
                    using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, cancellationToken))
                    {
                        bool result = await CheckConnectionAsync(linkedCts.Token).ConfigureAwait(false);
                        CommitResult(generation, result);
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancelled caller token is rethrown to the caller, not retried; only a
                    // cancellation caused by a newer probe loops.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Token cancelled by OnNetworkAddressChanged — if that token was our
                    // debounced probe's, _generation is now stale and CommitResult would drop
                    // the result; if it was Dispose's, the guard below raises ODE. Retry.
                    ObjectDisposedException.ThrowIf(_disposed, this);
                }
            }
        }

        public void Dispose()
        {
            CancellationTokenSource cts = null;
            bool initialized;
            lock (_stateLock)
            {
                if (_disposed) return;
                // Set under the lock so BeginNewProbe and CommitResult, which check it under the
                // same lock, cannot start or commit after this point.
                _disposed = true;
                initialized = _initialized;
                cts = _debounceCts;
                _debounceCts = null;
            }

            // Only unsubscribe when InitializeAsync subscribed; the flag is read under the lock
            // together with _disposed.
            if (initialized)
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;

            // Tolerate a dispose racing another public call: if the caller cancels and disposes
            // _debounceCts on its own, BeginNewProbe's catch path does the same — a second
            // Dispose must not turn a valid shutdown into a crash.
            try { cts?.Cancel(); }
            catch (ObjectDisposedException) { }
            cts?.Dispose();
            // Disposing the client cancels requests still in flight; their probes then hit the
            // disposed checks and commit nothing.
            _httpClient.Dispose();
        }

        /// <summary>
        /// Schedules a re-probe in response to a network-address change.
        /// Does NOT set _isInternetAvailable directly — the source of truth is a successful HTTP 204.
        ///
        /// DOES call BeginNewProbe (under _stateLock) to cancel any in-flight probe.
        /// This is security-critical: if the old probe completed after this handler fired
        /// but before the debounce delay, stale connectivity could be set to true.
        /// </summary>
        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            // A quick unlocked check; BeginNewProbe checks again under the lock and throws if
            // Dispose wins the race in between.
            if (_disposed) return;

            long generation;
            CancellationToken cancellationToken;
            try
            {
                // Cancel any in-flight probe (security: must not race against its delivered result).
                CancellationTokenSource cts;
                generation = BeginNewProbe(out cts);
                cancellationToken = cts.Token;
            }
            catch (ObjectDisposedException)
            {
                // The session owner disposed us between the subscription firing and this
                // handler running (e.g. the app is shutting down). Nothing to re-probe —
                // discard the lost race rather than letting the exception escape onto the
                // runtime thread that raised the event.
                return;
            }

            // Leaving DebouncedCheckAsync unobserved is safe: it catches its own exceptions,
            // BeginNewProbe ensures only one probe runs at a time, and CommitResult drops
            // results from stale generations.
            DebouncedCheckAsync(generation, cancellationToken);
        }

        /// <summary>Waits for the debounce delay, then probes and commits the result if not preempted.</summary>
        private async Task DebouncedCheckAsync(long generation, CancellationToken cancellationToken)
        {
            try
            {
                // Uses _timeProvider so the debounce delay follows the injected clock.
                await Task.Delay(_debounceDelay, _timeProvider, cancellationToken).ConfigureAwait(false);
                bool isAvailable = await CheckConnectionAsync(cancellationToken).ConfigureAwait(false);
                // A result from a probe that a later event or InitializeAsync has replaced is
                // dropped here by the generation check.
                CommitResult(generation, isAvailable);
            }
            catch (OperationCanceledException)
            {
                // Expected when NetworkAddressChanged fires again within the debounce window.
            }
            catch (Exception ex)
            {
                // Must not let this fire-and-forget task go unobserved — an escaped exception
                // here would tear down the whole process for a connectivity check.
                Log.Error($"Unexpected error in debounced connectivity check ({ex.GetType().Name}): {ex.Message}");
            }
        }
        
        /// <summary>
        /// Cancels any in-flight or pending probe and installs a fresh CancellationTokenSource.
        /// Incrementing _generation invalidates all results that were started before this call,
        /// so a slow OLD probe that completes after a NEW probe finishes cannot overwrite
        /// the newer connectivity state (security: prevents reverting to stale "available").
        /// MUST be called for any path that starts a new CheckConnectionAsync.
        /// </summary>
        private long BeginNewProbe(out CancellationTokenSource cts)
        {
            CancellationTokenSource previous;
            long generation;
            lock (_stateLock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);

                previous = _debounceCts;
                cts = new CancellationTokenSource();
                _debounceCts = cts;
                // Incrementing inside the lock means that when two probes start at the same time,
                // each gets a distinct generation and only the later one can commit.
                generation = ++_generation;
            }

            if (previous != null)
            {
                // Cancel AFTER lock release so cancellation callbacks (if any) don't
                // deadlock on _stateLock.
                try { previous.Cancel(); }
                catch (ObjectDisposedException) { }
                // The replaced source is disposed here, so a later Dispose only ever sees the
                // current one.
                previous.Dispose();
            }

            return generation;
        }

        /// <summary>
        /// Commits <paramref name="newValue"/> only when <paramref name="generation"/> is still
        /// current (no newer probe started, no dispose). Raises
        /// <see cref="InternetAvailabilityChanged"/> on an actual value change.
        /// </summary>
        private void CommitResult(long generation, bool newValue)
        {
            bool changed = false;
            lock (_stateLock)
            {
                // Comparing the generation and writing the value under one lock means no newer
                // probe can start between the check and the write.
                if (_disposed || generation != _generation) return;
                if (_isInternetAvailable != newValue)
                {
                    _isInternetAvailable = newValue;
                    changed = true;
                }
            }

            if (changed)
            {
                Log.Info($"Internet availability changed: {(newValue ? "Available" : "Unavailable")}");
                // Raised outside the lock so a handler that reads IsInternetAvailable or triggers
                // a probe cannot deadlock.
                InternetAvailabilityChanged?.Invoke(this, newValue);
            }
        }

        /// <summary>
        /// Probes internet connectivity via HTTP.
        /// The injected network-availability check is only a local-link gate.
        /// </summary>
        /// <exception cref="OperationCanceledException">Only when cancellationToken was cancelled by design.</exception>
        private async Task<bool> CheckConnectionAsync(CancellationToken cancellationToken)
        {
            // With no network link the probe returns false at once and makes no HTTP call.
            if (!_isNetworkAvailable()) return false;

            try
            {
                // HEAD with ResponseHeadersRead: only the status code matters, so no body is read.
                using var request = new HttpRequestMessage(HttpMethod.Head, _probeUrl);
                using var response = await _httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);

                // 204 No Content is the defined Chrome/gstatic response —
                // a LAN captive portal returning 200 does not false-positive here.
                return response.StatusCode == HttpStatusCode.NoContent;
            }
            // Caller-supplied token was cancelled — propagate distinctly instead of
            // mapping on to false.
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of our own token propagates; an OperationCanceledException
                // without it comes from HttpClient.Timeout and falls to the timeout branch below.
                throw;
            }
            // Connection refused / DNS failure / TLS error — offline or unreachable
            catch (HttpRequestException ex)
            {
                Log.Debug($"HTTP probe to {_probeUrl} failed ({ex.GetType().Name}): {ex.Message}.");
                return false;
            }
            // HttpClient.Timeout (3s) exceeded — slow/black-holed link
            catch (OperationCanceledException ex)
            {
                Log.Debug($"HTTP probe to {_probeUrl} timed out ({ex.GetType().Name}): {ex.Message}.");
                return false;
            }
            // Any unforeseen exception — surface in the log so it is not silently masked.
            catch (Exception ex)
            {
                Log.Error($"Unexpected error during HTTP probe to {_probeUrl} ({ex.GetType().Name}): {ex.Message}");
                return false;
            }
        }
    }
}
