/*
 * Shows the switch's uptime as text that advances live without querying the switch every second.
 * RefreshDataAsync checks that the switch is online and authenticated, and that a token, address
 * and protocol are present. It then fetches uptime through the executor and turns a numeric
 * seconds value into a boot instant, _bootTime. A one-second DispatcherTimer, started on the UI
 * thread, formats the time elapsed since that instant. Every failure path shows the not-available
 * text, disables the card and stops the timer, so a stale value does not keep counting.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Threading;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Telemetry;
using ZalroRia.SwitchUtils;
using ZalroRia.SwitchUtils.ApiCommands;
using ZalroRia.Utils;

namespace ZalroRia.ViewModels.SwitchDashboard
{
    /// <summary>
    /// ViewModel for the Uptime information card.
    /// </summary>
    public class UptimeCardViewModel : BaseCardViewModel
    {
        private readonly Translations translation = ZalroRia.Configuration.AppInfo.Translation;
        /// <summary>
        /// Local-clock boot instant shared between the refresh and the tick handler; each refresh
        /// replaces it.
        /// </summary>
        private DateTime _bootTime;
        private DispatcherTimer _tickTimer;
        private string _cardTitle = "";
        private string _liveUptime = "";

        public string CardTitle
        {
            get => _cardTitle;
            set
            {
                _cardTitle = value;
                OnPropertyChanged(nameof(CardTitle));
            }
        }

        /// <summary>Live-updating uptime (client computes from boot time each second).</summary>
        public string LiveUptime
        {
            get => _liveUptime;
            set
            {
                // Change notification is raised only when the formatted text actually differs.
                if (_liveUptime != value)
                {
                    _liveUptime = value;
                    OnPropertyChanged(nameof(LiveUptime));
                }
            }
        }

        public UptimeCardViewModel(SwitchMonitor switchMonitor, ApiCommandExecutor executor, TokenManager tokenManager, ITelemetryService telemetryService)
            : base(switchMonitor, executor, tokenManager, telemetryService)
        {
            var naText = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";
            CardTitle = translation?.SwitchDashBoard?.UpTime ?? "Uptime";
            LiveUptime = naText;
            // Keep card disabled until data has been received.
            IsCardEnabled = false;
        }

        public override async Task RefreshDataAsync()
        {
            var naText = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";
            // Going offline or losing authentication also halts ticking, not just the displayed
            // text.
            if (!SwitchMonitor.IsOnline || !SwitchMonitor.IsAuthenticated)
            {
                LiveUptime = naText;
                IsCardEnabled = false;
                StopTickTimer();
                return;
            }

            string? token = TokenManager.GetTokenAsStringTransient();
            // A missing or empty token is handled the same way as being unauthenticated.
            if (string.IsNullOrEmpty(token))
            {
                LiveUptime = naText;
                IsCardEnabled = false;
                StopTickTimer();
                return;
            }

            try
            {
                string? ip = SwitchMonitor.GetIpAddress();
                string? protocol = SwitchMonitor.GetProtocol();
                if (string.IsNullOrWhiteSpace(ip) || protocol is null)
                {
                    LiveUptime = naText;
                    IsCardEnabled = false;
                    StopTickTimer();
                    return;
                }

                var uptimeInfo = await Executor.ExecuteCommandAsync<UptimeInfo[]>(new GetUptimeCommand(ip, protocol, token)).ConfigureAwait(false);
                // Only the first element is used; a null or empty array falls through to the
                // not-available branch.
                var resp = uptimeInfo != null && uptimeInfo.Length > 0 ? uptimeInfo[0] : null;
                if (resp?.Uptime != null)
                {
                    // Server returns uptime in seconds (number). If the format is ever HH:MM:SS, fall back to showing as-is.
                    if (double.TryParse(resp.Uptime, NumberStyles.Float, CultureInfo.InvariantCulture, out double totalSeconds))
                    {
                        // For example, uptime "3600" received at 10:00:00 gives a boot time of
                        // 09:00:00, so a tick at 10:00:30 shows 1:00:30 elapsed.
                        _bootTime = DateTime.Now - TimeSpan.FromSeconds(totalSeconds);
                        var dispatcher = System.Windows.Application.Current?.Dispatcher;
                        if (dispatcher != null)
                        {
                            // The awaited call above used ConfigureAwait(false), so this may run
                            // off the UI thread; the timer is created and started through the
                            // dispatcher instead. With no application dispatcher the card is still
                            // enabled, but the timer never starts.
                            await dispatcher.InvokeAsync(StartTickTimer);
                        }
                    }
                    else
                    {
                        // Non-numeric text is shown as received and is not ticked.
                        LiveUptime = resp.Uptime;
                        StopTickTimer();
                    }
                    IsCardEnabled = true;
                }
                else
                {
                    LiveUptime = naText;
                    IsCardEnabled = false;
                    StopTickTimer();
                }
            }
            catch (Exception ex)
            {
                LiveUptime = naText;
                IsCardEnabled = false;
                StopTickTimer();
                Log.Warn($"UptimeCard: Failed to refresh data. {GetDebugContext()} Error: {ex.Message}");
                // State is reset before rethrowing, so the caller still sees the failure.
                throw;
            }
        }

        private void StartTickTimer()
        {
            if (_tickTimer == null)
            {
                // Created once and reused, so repeated refreshes never attach a second Tick
                // handler.
                _tickTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _tickTimer.Tick += (s, e) =>
                {
                    // Uptime is recomputed from _bootTime instead of being incremented, so a new
                    // refresh corrects any drift immediately.
                    TimeSpan elapsed = DateTime.Now - _bootTime;
                    var timeUnitsLocalization = new TimeUnitsLocalization();
                    LiveUptime = timeUnitsLocalization.FormatAndLocalizeUptime(elapsed, LanguageUtils.Language);
                };
            }
            _tickTimer.Start();
        }

        private void StopTickTimer()
        {
            _tickTimer?.Stop();
        }
    }
}
