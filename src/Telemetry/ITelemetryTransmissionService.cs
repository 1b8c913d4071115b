/*
 * Declares sending batches of a given size, sending a single event or exception, flushing, a
 * cancellable flush before closing, and exit telemetry naming the closed window.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.Telemetry
{
    public interface ITelemetryTransmissionService
    {
        Task SendBatchAsync(int batchSize, bool isFlush, CancellationToken token);

        void SendEventOrException(TelemetryRecord record, bool flush = false, bool limitBypass = false);

        Task FlushAsync();

        Task FlushTelemetryBeforeClosingAsync(CancellationToken token);

        Task SendExitTelemetryAsync(string closedWindowName);
    }
}
