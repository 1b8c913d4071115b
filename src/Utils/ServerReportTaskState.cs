/*
 * Keeps a process-wide flag for a running server report task and notifies subscribers when it
 * ends.
 */
using System;

namespace ZalroRia.Utils
{
    public static class ServerReportTaskState
    {
        public static bool IsServerReportRunning { get; set; }

        public static event Action ServerReportTaskCompleted;

        public static void StartServerReportTask()
        {
            IsServerReportRunning = true;
        }

        public static void EndServerReportTask()
        {
            IsServerReportRunning = false;
            // Fires after clearing the flag, so handlers read it as false.
            ServerReportTaskCompleted?.Invoke();
        }
    }
}
