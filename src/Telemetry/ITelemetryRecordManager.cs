/*
 * Keeps telemetry records in concurrent collections that tolerate access from several threads: a
 * string-keyed dictionary, a main queue and a buffered queue. It declares creating a record from a
 * category, label, optional properties and exception. It also declares storing a record with a
 * limit-bypass flag, processing buffered records with cancellation and a force flag, and recording
 * a caught exception.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.Telemetry
{
    public interface ITelemetryRecordManager
    {
        ConcurrentDictionary<string, TelemetryRecord> TelemetryRecord { get; }

        ConcurrentQueue<TelemetryRecord> TelemetryQueue { get; }

        ConcurrentQueue<TelemetryRecord> BufferedQueue { get; }

        bool HasPendingTelemetry { get; }

        TelemetryRecord CreateTelemetryRecord(
            TelemetryCategory category,
            string label,
            TelemetryProperties properties = null,
            Exception exception = null);

        Task SetTelemetryRecord(TelemetryRecord record, bool limitBypass);

        Task ProcessBufferedRecordsAsync(CancellationToken cancellationToken, bool force);

        void SetCatchExceptionTelemetry(
            TelemetryCategory category,
            string telemetryConstant,
            Exception ex,
            string errorMessage = null,
            bool includeStackTrace = false,
            bool limitBypass = false);
    }
}
