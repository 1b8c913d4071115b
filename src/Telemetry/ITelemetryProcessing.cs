/*
 * Declares start, async stop and queue processing, and exposes a settable ProcessingTask.
 */
using System.Threading.Tasks;

namespace ZalroRia.Telemetry
{
    public interface ITelemetryProcessing
    {
        void StartProcessing();

        Task StopProcessingAsync();

        Task ProcessQueueAsync();

        Task ProcessingTask { get; set; }
    }
}
