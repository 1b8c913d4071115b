using ZalroRia.Telemetry.Service;
using ZalroRia.Utils;
using Telvonex.Telemetry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.Telemetry
{
    /// <summary>
    /// 
    /// Limitations of Application Insights in Offline Mode:
    /// - You will not see your incoming telemetry in search, metrics, and other UI explorers.
    /// - The Application Insights SDK attempts to store telemetry in memory until it is successfully submitted.If the device turns off or the app is killed, all telemetry in memory is lost.This can occur in the following scenarios:
    ///    - Prolonged periods without connectivity, i.e. if submission attempts fail until the device is off both the transmission files on disk and in-memory buffers are lost.
    ///    - If you are using the InMemoryChannel and call the Flush method while in offline mode it deletes all stored event. Therefore, you should not explicitly call Flush when in an offline mode.
    ///    - It is possible that the SDK is not able to persist files to disk in offline mode. This can happen when the process does not have read/write access to the file system.
    /// - It is possible there may be up to 50 storage files of 50kB each on your device.           
    /// </summary>
    public class TelemetryTransmissionService : ITelemetryTransmissionService
    {
        // Dependencies
        private readonly ITelemetryPermissionService _permissionService;
        private readonly ITelemetryRecordManager _recordManager;
        /// <summary>
        /// Resolved only on first access to Value, which in this class happens in
        /// SendExitTelemetryAsync.
        /// </summary>
        private readonly Lazy<ITelemetryProcessing> _processing;

        // Services
        private readonly TelemetryInstance _telemetryInstance;
        private readonly Func<IDictionary<string, string>> _getDynamicCustomProperties;
        private readonly INetworkConnectivityService _connectivityService;

        // Circuit breaker counter
        private static int _failureCount = 0;
        private static DateTime? _circuitBreakerLastTriggered = null;
        private static readonly TimeSpan CircuitBreakerCooldown = TimeSpan.FromHours(1);
        private const int CircuitBreakerThreshold = 3; // After 3 failures, circuit breaker blocks further sends for some time



        /// <summary>
        /// Every dependency is required. A null argument throws here, so none of these fields is
        /// null afterwards.
        /// </summary>
        public TelemetryTransmissionService(
            ITelemetryPermissionService permissionService,
            ITelemetryRecordManager recordManager,
            Lazy<ITelemetryProcessing> processing,
            TelemetryInstance telemetryInstance,
            Func<IDictionary<string, string>> getDynamicProperties,
            INetworkConnectivityService connectivityService)
        {
            _permissionService = permissionService ?? throw new ArgumentNullException(nameof(permissionService));
            _recordManager = recordManager ?? throw new ArgumentNullException(nameof(recordManager));
            _processing = processing ?? throw new ArgumentNullException(nameof(processing));
            _telemetryInstance = telemetryInstance ?? throw new ArgumentNullException(nameof(telemetryInstance));
            _getDynamicCustomProperties = getDynamicProperties ?? throw new ArgumentNullException(nameof(getDynamicProperties));
            _connectivityService = connectivityService ?? throw new ArgumentNullException(nameof(connectivityService));
        }


        /// <summary>
        /// Sends up to batchSize queued records. Records are taken off the queue before any send is
        /// attempted. If the token is cancelled during a backoff wait, Task.Delay throws
        /// OperationCanceledException out of this method.
        /// </summary>
        public async Task SendBatchAsync(int batchSize, bool isFlush, CancellationToken cancellationToken)
        {
            // This check runs before the queue is touched, so a zero or negative size, or a token
            // that is already cancelled, leaves every record queued.
            if (cancellationToken.IsCancellationRequested || batchSize <= 0)
                return;

            // Exit early if circuit is open (and still cooling down)
            if (_circuitBreakerLastTriggered.HasValue &&
                DateTime.UtcNow - _circuitBreakerLastTriggered.Value < CircuitBreakerCooldown)
            {
                // While less than one hour has passed since the breaker tripped, the call returns
                // before dequeuing, so no records are taken.
                Log.Warn("[Circuit Breaker] Telemetry processing paused due to repeated failures.");
                return; // Exit and let the processing loop handle re-queuing via SignalReprocess
            }
            // Cooldown passed — close the circuit breaker
            if (_circuitBreakerLastTriggered.HasValue)
            {
                // Both values are reset together once the hour is over, so the next send gets a
                // full three attempts.
                _circuitBreakerLastTriggered = null;
                _failureCount = 0;
            }

            // Dequeue records first
            List<TelemetryRecord> batchList = new();
            await DequeueRecordsAsync(batchList, batchSize, cancellationToken);

            // If nothing was dequeued, exit early
            if (batchList.Count == 0)
            {
                return;
            }

            Log.Trace($"{(isFlush ? "Flushing" : "Sending")} batch with {batchList.Count} records.");

            var exceptionRecords = new List<TelemetryRecord>();
            var eventRecords = new List<TelemetryRecord>();

            foreach (var record in batchList)
            {
                // A record with at least one exception entry is sent only as exception telemetry,
                // one send per entry. All other records go out as events.
                if (record.Exceptions != null && record.Exceptions.Any())
                    exceptionRecords.Add(record);
                else
                    eventRecords.Add(record);
            }

            // Backoff starts at 1 s and doubles after each failure. Starting from a count of zero,
            // the sequence is: fail, wait 1000 ms, fail, wait 2000 ms, then the third failure
            // trips the breaker. If earlier calls left the static count at 2, the first failure
            // trips it at once.
            int delay = 1000;

            // Each retry sends the whole batch again from the start, including records that went
            // out before the failure.
            while (_failureCount < CircuitBreakerThreshold)
            {
                try
                {
                    // send exceptions
                    foreach (var record in exceptionRecords)
                    {
                        foreach (var exInfo in record.Exceptions)
                        {
                            // Wrap the error message into an exception
                            Exception exception = new Exception(exInfo.Value.Messages.FirstOrDefault());
                            // An entry with no messages yields a null message, so the exception
                            // carries the framework's default text.
                            SendExceptionTelemetry(record, exception, false);
                        }
                    }

                    // Now handle event telemetry 
                    foreach (var record in eventRecords)
                    {
                        SendEventTelemetry(record, false);
                    }

                    // Sends return without throwing when offline, so keep the batch for a later attempt.
                    if (!_connectivityService.IsInternetAvailable)
                    {
                        RequeueRecords(batchList);
                        return;
                    }

                    // Flush if needed
                    if (isFlush)
                        Flush();

                    // Reset failure counter on success
                    _failureCount = 0;

                    break; // success, exit the while loop
                }
                catch (Exception)
                {
                    // The count carries across calls. Only a fully successful attempt or the end
                    // of the cooldown resets it.
                    _failureCount++;
                    Log.Warn($"Telemetry send failed. Failure count: {_failureCount}. Retrying with backoff delay {delay} ms.");

                    if (_failureCount >= CircuitBreakerThreshold)
                    {
                        // From now until one hour later, every SendBatchAsync call returns at the
                        // top without dequeuing.
                        _circuitBreakerLastTriggered = DateTime.UtcNow;
                        Log.Error($"[Circuit Breaker Triggered] Too many failures ({_failureCount}). Pausing telemetry processing.");
                        // Our processing task is a long-running loop that never exits quickly by continue; instead it waits for new signals (via SignalReprocess) to try again later.
                        // Circuit breaker stays open until the cooldown has passed.
                        // The SignalReprocess mechanism continues to work even with pending, unsent records in the queue.
                        RequeueRecords(batchList);
                        return;
                    }

                    // Cancelling during this wait throws OperationCanceledException out of
                    // SendBatchAsync. FlushTelemetryBeforeClosingAsync catches it.
                    await Task.Delay(delay, cancellationToken);
                    delay *= 2; // Exponential backoff
                }
            }
        }



        /// <summary>
        /// Dequeues telemetry records from the queue up to the specified batch size.
        /// </summary>
        /// <param name="batchList">List to populate with dequeued records.</param>
        /// <param name="batchSize">Maximum number of records to dequeue.</param>
        /// <param name="cancellationToken">Cancellation token to stop the operation.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        private async Task DequeueRecordsAsync(List<TelemetryRecord> batchList, int batchSize, CancellationToken cancellationToken)
        {
            try
            {
                // The loop stops at batchSize, at an empty queue or on cancellation. TryDequeue
                // can still fail if another consumer takes the last record in between. The loop
                // then re-reads IsEmpty and ends.
                while (batchList.Count < batchSize && !_recordManager.TelemetryQueue.IsEmpty && !cancellationToken.IsCancellationRequested)
                {
                    if (_recordManager.TelemetryQueue.TryDequeue(out var record))
                    {
                        batchList.Add(record);
                        // Removing the record by key keeps the record map in step with the queue.
                        _recordManager.TelemetryRecord.TryRemove(record.Key, out _);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown. Records already taken stay in batchList and
                // are still sent.
                Log.Error("Error while dequeuing telemetry records: " + ex.Message);
            }

            // The work above is synchronous. This await only satisfies the async signature.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Puts unsent records back on the queue and into the record map.
        /// </summary>
        private void RequeueRecords(List<TelemetryRecord> records)
        {
            foreach (var record in records)
            {
                _recordManager.TelemetryQueue.Enqueue(record);
                _recordManager.TelemetryRecord.TryAdd(record.Key, record);
            }
        }




        /// <summary>
        /// Sends a telemetry record to Application Insights.
        /// Handles both normal telemetry event and exception telemetry based on the nullability of the Exception Telemetry property and record boolean True or False.
        /// </summary>
        /// <param name="record">The telemetry record.</param>
        /// <param name="isFlush">Indicates whether the transmission is for flushing telemetry.</param>
        public void SendEventOrException(TelemetryRecord record, bool isFlush = false, bool limitBypass = false)
        {
            // Returns silently for a null or invalid record, or when offline. Nothing is kept for
            // a later attempt.
            if (record == null || !record.IsValidTelemetryRecord() || !_connectivityService.IsInternetAvailable)
                return;

            if (record.Exceptions.Any())
            {
                foreach (var exInfo in record.Exceptions)
                {
                    // Wrap the error message into an exception
                    Exception exception = new Exception(exInfo.Value.Messages.FirstOrDefault());
                    // limitBypass is passed to TelemetryInstance unchanged.
                    SendExceptionTelemetry(record, exception, limitBypass); // Log the exception
                }
            }
            else
            {
                SendEventTelemetry(record, limitBypass); // Log the event
            }

            if (isFlush)
                Flush();
        }

        /// <summary>
        /// Sends an exception telemetry record.
        /// </summary>
        /// <param name="record">The telemetry record containing exception details.</param>
        /// <param name="exception">The exception to be logged.</param>
        /// <param name="limitBypass"></param>
        private void SendExceptionTelemetry(TelemetryRecord record, Exception exception, bool limitBypass)
        {
            // Connectivity is checked for each record. If the connection drops mid-batch, the
            // remaining sends return without throwing.
            if (!_connectivityService.IsInternetAvailable)
                return;

            // Convert telemetry properties + append ItemCount
            var telemetryProps = record.Properties
                .AsTuple()
                .With(TelemetryProperty.ItemCount, record.Count.ToString())
                .ToStringDictionary();

            // Log the exception through the TelemetryInstance
            _telemetryInstance?.Exception(
                record.Category.ToString(),
                exception,
                false,
                telemetryProps,
                limitBypass);

            Log.Debug("Send Exception Telemetry: " + record.Label + " ExceptionMessage:" + exception?.Message + " Count: " + record.Count);
        }

        /// <summary>
        /// Sends a regular telemetry event record.
        /// </summary>
        /// <param name="record">The telemetry record containing telemetry event details.</param>
        /// <param name="limitBypass"></param>
        private void SendEventTelemetry(TelemetryRecord record, bool limitBypass)
        {
            // Only event telemetry merges the dynamic custom properties. They are read on every
            // send and overwrite any record property with the same key, ItemCount included.
            if (!_connectivityService.IsInternetAvailable)
                return;

            // Convert telemetry properties + append ItemCount
            var telemetryProps = record.Properties
                .AsTuple()
                .With(TelemetryProperty.ItemCount, record.Count.ToString())
                .ToStringDictionary();

            // Merge with external properties
            foreach (var prop in _getDynamicCustomProperties())
                telemetryProps[prop.Key] = prop.Value;

            // Track the event though the TelemetryInstance
            _telemetryInstance?.Event(record.Category.ToString(), record.Label, telemetryProps, limitBypass, false);

            Log.Debug("Send Event Telemetry: " + record.Label);
        }

        /// <summary>
        /// Forces telemetry data transmission.
        /// </summary>
        private void Flush()
        {
            _telemetryInstance?.Flush();
        }

        /// <summary>
        /// Flushes telemetry before closing the application.
        /// This calls FlushTelemetryBeforeClosingAsync without cancellation support.
        /// </summary>
        public async Task FlushAsync()
        {
            await FlushTelemetryBeforeClosingAsync(CancellationToken.None);
        }

        /// <summary>
        /// Flushes telemetry before closing the application.
        /// This method sends all pending telemetry records in batches and flushes the telemetry instance.
        /// </summary>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        public async Task FlushTelemetryBeforeClosingAsync(CancellationToken cancellationToken)
        {
            // Skip early if there are no telemetry records to flush or telemetry is not allowed.
            if (!_recordManager.HasPendingTelemetry || !_permissionService.IsTelemetryAllowed())
            {
                Log.Warn("Telemetry queue is already empty or Telemetry disabled.");
                return;
            }

            if (!_connectivityService.IsInternetAvailable)
            {
                Log.Info("Internet unavailable.");
                return;
            }

            // The batch size is the queue count read at this moment, so one call takes every
            // record queued so far. Records added afterwards are not part of this batch. An empty
            // queue gives a size of 0, and SendBatchAsync returns at once.
            try
            {
                // Send remaining telemetry in batches and flush.
                await SendBatchAsync(_recordManager.TelemetryQueue.Count, true, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                Log.Warn("Flush operation was canceled.");
            }
            catch (Exception ex)
            {
                Log.Error("Error during flush: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends telemetry data on application exit.
        /// </summary>
        /// <param name="closedWindowName">Name of the window that was closed.</param>
        public async Task SendExitTelemetryAsync(string closedWindowName)
        {

            if (!_permissionService.IsTelemetryAllowed() ||
                (closedWindowName == "WizardWindow" || closedWindowName == "Unknown"))
                return;

            var endTime = DateTime.UtcNow;
            // The duration runs from TelemetryMetadata.StartDateTime to now. The "c" format writes
            // 1 h 2 min 3.5 s as "01:02:03.5000000", and "o" writes round-trip ISO 8601
            // timestamps.
            var sessionDuration = endTime - TelemetryMetadata.StartDateTime;

            try
            {
                var record = _recordManager.CreateTelemetryRecord(TelemetryCategory.App, "AppExit", new TelemetryProperties
                {
                    [TelemetryProperty.StartDateTime] = TelemetryMetadata.StartDateTime.ToString("o"),
                    [TelemetryProperty.EndDateTime] = endTime.ToString("o"),
                    [TelemetryProperty.ElapsedTime] = sessionDuration.ToString("c"),
                    [TelemetryProperty.ClosedWindow] = closedWindowName,
                    [TelemetryProperty.LocalUsersCount] = TelemetrySettingsProvider.CountLocalUsers().ToString()
                });

                // The exit record is handed to the record manager before processing is stopped.
                // _processing.Value is first resolved here if nothing used it before.
                await _recordManager.SetTelemetryRecord(record, true);
                await _processing.Value.StopProcessingAsync();
            }
            catch (Exception ex)
            {
                // Any failure, including one from StopProcessingAsync, is logged and not rethrown,
                // so the caller never sees it.
                Log.Warn("Error sending telemetry on exit: " + ex.Message);
            }
        }

    }
}
