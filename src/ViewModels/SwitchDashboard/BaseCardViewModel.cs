using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZalroRia.SwitchUtils;
using ZalroRia.Utils;
using ZalroRia.Telemetry; 

namespace ZalroRia.ViewModels.SwitchDashboard
{
    /// <summary>
    /// Base class for all switch status card view models.
    /// Provides polling lifecycle, throttle-safe refresh coordination, UI property notification,
    /// and shared switch monitoring behavior for dashboard status cards.
    /// </summary>
    public abstract class BaseCardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Provides cache and orchestration for switch status data.
        /// </summary>
        protected readonly SwitchMonitor SwitchMonitor;

        /// <summary>
        /// Executes asynchronous API commands against the switch.
        /// </summary>
        protected readonly ApiCommandExecutor Executor;

        /// <summary>
        /// Provides access to secure authentication tokens for API calls.
        /// </summary>
        protected readonly TokenManager TokenManager;

        private bool _isPolling;
        private bool _isCardEnabled;
        private CancellationTokenSource? _pollingCts;
        private readonly ITelemetryService _telemetryService;

        /// <summary>
        /// Gets a value indicating whether the card is actively polling for data.
        /// </summary>
        public bool IsPolling
        {
            get => _isPolling;
            protected set { _isPolling = value; OnPropertyChanged(nameof(IsPolling)); }
        }

        /// <summary>
        /// Gets or sets whether the card is enabled (fully loaded and functional).
        /// Cards disable themselves when data is unavailable or the switch is offline.
        /// </summary>
        public bool IsCardEnabled
        {
            get => _isCardEnabled;
            protected set
            {
                if (_isCardEnabled != value)
                {
                    _isCardEnabled = value;
                    OnPropertyChanged(nameof(IsCardEnabled));
                }
            }
        }

        /// <summary>
        /// Refreshes card-specific data from the switch.
        /// Implemented by each derived card with types like Bitrate or PoE.
        /// </summary>
        /// <returns>A task that completes when refresh finishes.</returns>
        public abstract Task RefreshDataAsync();

        /// <summary>
        /// Raised when a public property value changes.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// MinValue makes the first throttled refresh always pass the cooldown check.
        /// </summary>
        private DateTime _lastRefreshTime = DateTime.MinValue;
        /// <summary>
        /// Polling refreshes are spaced at least 5 s apart whatever the interval. For example, with
        /// a 2 s interval the ticks fall at 0, 2, 4, 6 and 8 s, but refreshes run only at 0 and 6
        /// s.
        /// </summary>
        private readonly TimeSpan _refreshCooldown = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Initializes shared base dependencies and subscribes to switch state change events.
        /// </summary>
        /// <param name="switchMonitor">Service that coordinates switch data access.</param>
        /// <param name="executor">Service that executes switch API commands.</param>
        /// <param name="tokenManager">Provides authentication tokens for API calls.</param>
        /// <param name="telemetryService">Used for capturing exceptions and telemetry events.</param>
        protected BaseCardViewModel(SwitchMonitor switchMonitor, ApiCommandExecutor executor, TokenManager tokenManager, ITelemetryService telemetryService)
        {
            SwitchMonitor = switchMonitor ?? throw new ArgumentNullException(nameof(switchMonitor));
            Executor = executor ?? throw new ArgumentNullException(nameof(executor));
            TokenManager = tokenManager ?? throw new ArgumentNullException(nameof(tokenManager));
            _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
            // A switch state change triggers an immediate refresh that bypasses the cooldown.
            SwitchMonitor.SwitchStateChanged += OnSwitchStateChanged;
        }

        /// <summary>
        /// Starts periodic polling at the given interval.
        /// </summary>
        /// <param name="interval">The polling interval.</param>
        /// <returns>A task that completes when polling stops.</returns>
        public virtual async Task StartPollingAsync(TimeSpan interval)
        {
            // This prevents a second polling loop from starting while one is already running.
            if (IsPolling)
                return;

            IsPolling = true;
            // The source from an earlier, already stopped run is disposed here, because
            // StopPolling only cancels it.
            _pollingCts?.Dispose();
            _pollingCts = new CancellationTokenSource();
            var token = _pollingCts.Token;

            try
            {
                // One refresh runs immediately, before the first delay. The refresh itself is not
                // given the token, so a stop takes effect after the current refresh finishes.
                while (!token.IsCancellationRequested)
                {
                    // Use ThrottleRefreshAsync during polling to ensure cooldown semantics are always respected.
                    await ThrottleRefreshAsync().ConfigureAwait(false);

                    try
                    {
                        await Task.Delay(interval, token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        // A cancelled delay ends the loop quietly rather than surfacing as an
                        // error to the caller.
                        return;
                    }
                }
            }
            finally
            {
                // Resetting IsPolling here lets StartPollingAsync be called again after a stop.
                IsPolling = false;
            }
        }

        /// <summary>
        /// Stops the card's polling operation and cancels any pending delay.
        /// </summary>
        public virtual void StopPolling()
        {
            _pollingCts?.Cancel();
        }

        /// <summary>
        /// Throttles manual refresh requests to prevent spamming SafeRefreshAsync.
        /// Ensures requests are spaced by at least RefreshCooldown.
        /// </summary>
        public async Task ThrottleRefreshAsync()
        {
            // Respect cooldown to avoid excessive refresh bursts.
            var now = DateTime.UtcNow;

            // Requests inside the cooldown are dropped, not queued. UtcNow keeps the comparison
            // unaffected by local clock changes.
            if (now - _lastRefreshTime < _refreshCooldown)
                return;

            // The timestamp is set before awaiting, so calls made during a slow refresh are also
            // rejected.
            _lastRefreshTime = now;

            await SafeRefreshAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Raises <see cref="PropertyChanged"/> for the specified property.
        /// </summary>
        /// <param name="propertyName">The changed property name.</param>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Builds diagnostic context for card-specific debug log messages.
        /// </summary>
        protected string GetDebugContext()
        {
            return $"IsOnline={SwitchMonitor.IsOnline}, IsAuthenticated={SwitchMonitor.IsAuthenticated}, IP={SwitchMonitor.GetIpAddress() ?? "null"}";
        }

        private void OnSwitchStateChanged(object? sender, EventArgs e)
        {
            // This is fire-and-forget. SafeRefreshAsync catches every exception, so none goes
            // unobserved.
            _ = SafeRefreshAsync();
        }

        private async Task SafeRefreshAsync()
        {
            try
            {
                // With no WPF Application, for example during shutdown, the refresh runs on the
                // calling thread.
                var currentDispatcher = System.Windows.Application.Current?.Dispatcher;
                if (currentDispatcher == null)
                {
                    await RefreshDataAsync().ConfigureAwait(false);
                    return;
                }

                if (currentDispatcher.CheckAccess())
                {
                    await RefreshDataAsync().ConfigureAwait(false);
                }
                else
                {
                    // InvokeAsync yields a Task of Task. Unwrap waits for the refresh to complete,
                    // so its exceptions reach the catch below.
                    await currentDispatcher.InvokeAsync(() => RefreshDataAsync()).Task.Unwrap().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Derived cards rethrow after resetting their display. Errors stop here and never
                // reach the polling loop or the event raiser.
                Log.Warn($"BaseCardViewModel: Exception in SafeRefreshAsync. {GetDebugContext()} Error: {ex.Message}");

                _telemetryService?.SetCatchExceptionTelemetry(
                    TelemetryCategory.BaseCardViewModel,
                    "SafeRefresh",
                    ex);
            }
        }
    }
}
