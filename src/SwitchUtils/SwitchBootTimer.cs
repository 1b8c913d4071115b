/*
 * Polls the switch on a thread-pool timer and raises events when the switch answers or when the
 * tick limit is reached. StartSwitchTimer replaces any existing timer and awaits an optional async
 * callback on every tick. PingSwitch pings LastKnownSwitchIP through the UI dispatcher and, on a
 * reply, raises SwitchResponseReceivedEvent and stops the timer. SwitchUserControl.SwitchTimerOn
 * is the shared flag that StopSwitchTimer checks before disposing.
 */
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Utils;
using ZalroRia.Controls;
using System;
using System.Windows;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZalroRia.Pages;

namespace ZalroRia.SwitchUtils
{
    class SwitchBootTimer
    {
        public delegate void SwitchResponseReceived(string switchIp);
        public event SwitchResponseReceived SwitchResponseReceivedEvent;
        public delegate void LapsReached();
        public event LapsReached SwitchTimerLapsReached;

        private System.Threading.Timer _pingTimer;

        public void PingSwitch()
        {
            Application.Current.Dispatcher.Invoke(() => // need to run on UI thread since it's a time event
            {
                try
                {
                    if (NetworkUtils.CheckForConnectionWithPing(SwitchUserControl.LastKnownSwitchIP))
                    {
                        SwitchResponseReceivedEvent?.Invoke(SwitchUserControl.LastKnownSwitchIP);
                        StopSwitchTimer();
                    }
                }
                catch
                {
                    // A ping exception also stops polling, without raising either event.
                    StopSwitchTimer();
                }
            });

        }

        public void StartSwitchTimer(int dueTime, int period, int maxIterations, Func<Task> customCallback = null)
        {
            int iterations = 0;
            SwitchUserControl.SwitchTimerOn = true;

            _pingTimer?.Dispose();
            _pingTimer = new System.Threading.Timer(async state =>
            {
                if (customCallback != null)
                    await customCallback();

                // The callback runs before the count is checked. With maxIterations = 3 it runs on
                // four ticks, and the fourth tick disposes the timer and raises
                // SwitchTimerLapsReached.
                if (iterations < maxIterations)
                    iterations++;
                else
                {
                    _pingTimer.Dispose();
                    SwitchTimerLapsReached?.Invoke(); // laps reached out
                }
            }, null, dueTime, period);
        }

        public void StopSwitchTimer()
        {
            if (SwitchUserControl.SwitchTimerOn)
            {
                SwitchUserControl.SwitchTimerOn = false;
                _pingTimer.Dispose();
            }
        }
    }
}
