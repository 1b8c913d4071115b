/*
 * Declares start and stop for a timer raising TimerElapsed; disposable.
 */
using System;

namespace ZalroRia.AcsBackupTool.Services
{
    public interface IBackupTimerService : IDisposable
    {
        event EventHandler TimerElapsed;

        void StopTimer();

        void StartTimer();
    }
}
