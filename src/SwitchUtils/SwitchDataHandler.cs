/*
 * Coordinates the switch page's background work: a reboot-detection timer that pings the switch
 * until it answers or the timer lapses, and a static 10-second API polling timer.
 * SwitchPageHandler uses the detection result and the stored token to choose between the login
 * flow and starting that timer. SwitchApiTimer subscribes to SwitchBootTimer events. Whichever
 * handler fires clears ApiTimerRunning and SwitchInstallUtils.Rebooting and unsubscribes both
 * handlers.
 */
using ZalroRia.Controls;
using ZalroRia.Pages;
using ZalroRia.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Security;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using static ZalroRia.SwitchDetection;

namespace ZalroRia.SwitchUtils
{
    /// <summary>
    /// Handles the data related to switch polling, API calls, and device management.
    /// </summary>
    public class SwitchDataHandler
    {
        private readonly SwitchBootTimer _switchBootTimer;
        private readonly SwitchDetection _switchDetection;
        /// <summary>
        /// Static, so all instances share one polling timer; StartApiPolling replaces it and
        /// SwitchApiHandler.StopApiPolling stops it.
        /// </summary>
        public static Timer PollingTimer;

        public bool ApiTimerLapsedReached = false;
        public bool ApiTimerRunning = false;

        public SwitchDataHandler()
        {
            _switchBootTimer = new SwitchBootTimer();
            _switchDetection = new SwitchDetection();
        }

        public async Task SwitchApiReboot()
        {
            await SwitchInstallUtils.SwitchRebootHandler(SwitchTokenManager.SecureToken);
            SwitchPage.AddCardProperties();
            SwitchApiTimer();
        }

        public async Task SwitchPageHandler()
        {
            // True only when detection finds exactly one switch and that switch still answers a
            // ping.
            bool isValidState = (await _switchDetection.RetrieveSwitchStatusAsync() == SwitchDetectionStatus.SingleIp)
                                         && NetworkUtils.CheckForConnectionWithPing(SwitchUserControl.LastKnownSwitchIP);

            if (isValidState)
            {
                 // Negated, so a token that fails validation leads to LoginButtonHandler, while a
                 // valid token or a failed detection starts the reboot timer.
                 isValidState = !await SwitchTokenManager.IsTokenValid(SwitchTokenManager.SecureToken);
            }

            if (isValidState)
            {
                Application.Current.Dispatcher.Invoke(() => SwitchPage.LoginButtonHandler());
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    SwitchApiTimer();
                });
            }
        }

        /// <summary>
        /// As async void, callers cannot await it or catch its exceptions. It refreshes detection
        /// and then starts the timer, which calls PingSwitch with 3000, 10000 and 14 passed to
        /// StartSwitchTimer.
        /// </summary>
        public async void SwitchApiTimer()
        {
            ApiTimerRunning = true;
            await _switchDetection.RetrieveSwitchStatusAsync();

            _switchBootTimer.SwitchResponseReceivedEvent += SwitchBootTimer_SwitchResponseReceivedEvent;

            _switchBootTimer.SwitchTimerLapsReached += SwitchBootTimer_SwitchTimerLapsReached;

            _switchBootTimer.StartSwitchTimer(3000, 10000, 14, () =>
            {
                _switchBootTimer.PingSwitch();
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Unsubscribing both handlers keeps the next SwitchApiTimer call from stacking duplicate
        /// subscriptions.
        /// </summary>
        private void SwitchBootTimer_SwitchTimerLapsReached()
        {
            _switchBootTimer.StopSwitchTimer();
            ApiTimerLapsedReached = true;
            SwitchInstallUtils.Rebooting = false;
            ApiTimerRunning = false;

            Application.Current.Dispatcher.Invoke(() =>
            {
                SwitchPage.AddCardProperties();
            });

            _switchBootTimer.SwitchResponseReceivedEvent -= SwitchBootTimer_SwitchResponseReceivedEvent;
            _switchBootTimer.SwitchTimerLapsReached -= SwitchBootTimer_SwitchTimerLapsReached;
        }

        /// <summary>
        /// A switch answer ends the wait and opens login; switchIp is not used.
        /// </summary>
        private void SwitchBootTimer_SwitchResponseReceivedEvent(string switchIp)
        {
            SwitchInstallUtils.Rebooting = false;
            ApiTimerRunning = false;
            _switchBootTimer.StopSwitchTimer();
            SwitchPage.LoginButtonHandler();

            _switchBootTimer.SwitchTimerLapsReached -= SwitchBootTimer_SwitchTimerLapsReached;
            _switchBootTimer.SwitchResponseReceivedEvent -= SwitchBootTimer_SwitchResponseReceivedEvent;
        }

        /// <summary>
        /// Disposing any previous timer leaves a single polling loop. It fires one poll at once
        /// without awaiting it, then polls every 10000 ms with AutoReset.
        /// </summary>
        public static void StartApiPolling(string switchUrl)
        {
            if (PollingTimer != null)
            {
                PollingTimer.Stop();
                PollingTimer.Dispose();
            }

            SwitchPage.OnApiTimerEvent(switchUrl);

            PollingTimer = new Timer(10000);
            PollingTimer.Elapsed += async (sender, e) => await SwitchPage.OnApiTimerEvent(switchUrl);
            PollingTimer.AutoReset = true;
            PollingTimer.Enabled = true;
        }
    }
}
