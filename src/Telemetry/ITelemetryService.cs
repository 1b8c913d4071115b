/*
 * Declares the telemetry entry points: Start, creating and storing records, sending an event or
 * exception with optional flush and limit bypass, flushing, exit telemetry naming the closed
 * window, the permission check and setter, and caught-exception recording. Here storing a record
 * returns void and limitBypass defaults to false, while ITelemetryRecordManager returns a Task and
 * requires the flag.
 */
using System;
using System.Threading.Tasks;

namespace ZalroRia.Telemetry
{
    public interface ITelemetryService
    {
        void Start();

        TelemetryRecord CreateTelemetryRecord(
            TelemetryCategory category,
            string label,
            TelemetryProperties properties = null,
            Exception exception = null);

        void SetTelemetryRecord(TelemetryRecord record, bool limitBypass = false);

        void SendEventOrException(TelemetryRecord record, bool flush = false, bool limitBypass = false);

        Task FlushAsync();

        Task SendExitTelemetryAsync(string closedWindowName);

        bool IsTelemetryAllowed();

        Task SetTelemetryAllowedAsync(bool isTelemetryAllowed);

        void SetCatchExceptionTelemetry(
            TelemetryCategory category,
            string label,
            Exception ex,
            string errorMessage = null,
            bool includeStackTrace = false,
            bool limitBypass = false);
    }
}
