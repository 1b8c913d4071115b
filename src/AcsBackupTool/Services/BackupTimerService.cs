/*
 * Raises TimerElapsed every five seconds through a DispatcherTimer. StartTimer raises one tick at
 * once so subscribers do not wait for the first interval. A fresh CancellationTokenSource is made
 * on each start and cancelled on stop. One lock serializes start, stop and dispose.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace ZalroRia.AcsBackupTool.Services
{
    public class BackupTimerService : IBackupTimerService, IDisposable
    {
        /// <summary>
        /// A DispatcherTimer ticks on the dispatcher of the thread that created it, so this service
        /// should be built on the UI thread.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private CancellationTokenSource _cancellationTokenSource;
        private readonly object _lock = new object();

        public event EventHandler TimerElapsed;

        public BackupTimerService()
        {
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _timer.Tick += OnTimerTick;
        }

        public void StartTimer()
        {
            lock (_lock)
            {
                // The previous source is disposed before it is replaced, so repeated StartTimer
                // calls do not leave old sources undisposed.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
                _cancellationTokenSource = new CancellationTokenSource();
                // This tick runs synchronously inside the lock. Because C# locks are re-entrant, a
                // handler that calls StopTimer on the same thread does not deadlock.
                OnTimerTick(this, EventArgs.Empty);
                _timer.Start();
            }
        }

        public void StopTimer()
        {
            lock (_lock)
            {
                if (_cancellationTokenSource != null)
                {
                    // Cancels only once per start. Stop then runs even if the timer was never
                    // started.
                    if (!_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        _cancellationTokenSource.Cancel();
                    }
                }
                _timer.Stop();
            }
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            TimerElapsed?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _timer?.Stop();
                if (_cancellationTokenSource != null)
                {
                    // Dispose cancels, disposes and clears the source. The Tick handler stays
                    // attached to the timer.
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
        }
    }
}
