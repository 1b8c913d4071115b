using ZalroRia.Telemetry.Service;
using ZalroRia.Utils;
using System.Collections.Concurrent;

namespace ZalroRia.Telemetry;

/// <summary>
/// Creates <see cref="TelemetryRecord"/> objects and queues them for transmission.
/// Repeated records are aggregated, and bursts of records are rate-limited.
/// </summary>
public class TelemetryRecordManager : ITelemetryRecordManager
{

    private readonly ITelemetryPermissionService _permissionService;
    private readonly TelemetryRecordCleaner _cleaner;

    // Queues and Collections for managing telemetry records
    public ConcurrentDictionary<string, TelemetryRecord> TelemetryRecord { get; } = new ConcurrentDictionary<string, TelemetryRecord>();
    public ConcurrentQueue<TelemetryRecord> TelemetryQueue { get; } = new ConcurrentQueue<TelemetryRecord>();
    public ConcurrentQueue<TelemetryRecord> BufferedQueue { get; private set; } = new ConcurrentQueue<TelemetryRecord>();

    /// <summary>
    /// Arrival times of rate-limited records, oldest at the head; IsSpikeDetected trims entries
    /// older than the spike window, so a spike means 20 or more records within the last 10 seconds.
    /// </summary>
    private readonly ConcurrentQueue<DateTime> _recordTimestamps = new ConcurrentQueue<DateTime>();

    // Constants for limits
    private const int SpikeThreshold = 20;
    private static TimeSpan SpikeDetectionWindow = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan MaxRecordAge = TimeSpan.FromDays(2);
    /// <summary>
    /// Null until the first spike; while the current time is before this value, incoming records go
    /// to BufferedQueue instead of the main queue.
    /// </summary>
    private DateTime? _cooldownUntil;
    private const int MaxQueueSize = 1000;
    private const int MaxBufferSize = 500;

    /// <summary>
    /// Indicates whether there is any pending telemetry data waiting to be sent.
    /// </summary>
    public bool HasPendingTelemetry => !TelemetryQueue.IsEmpty || !BufferedQueue.IsEmpty;

    /// <summary>
    /// Initializes a new instance of the <see cref="TelemetryRecordManager"/> class.
    /// </summary>
    /// <param name="permissionService">Service to verify telemetry permissions.</param>
    /// <exception cref="ArgumentNullException">Thrown when permissionService is null.</exception>
    public TelemetryRecordManager(ITelemetryPermissionService permissionService)
    {
        _permissionService = permissionService ?? throw new ArgumentNullException(nameof(permissionService));
        _cleaner = new TelemetryRecordCleaner(MaxQueueSize, MaxRecordAge);
    }

    /// <summary>
    /// Creates and configures a <see cref="TelemetryRecord"/>.
    /// </summary>
    /// <param name="category">The category of events the record belongs to.</param>
    /// <param name="label">Specific event name/type label.</param>
    /// <param name="properties">Associated event properties/dimensions.</param>
    /// <param name="exception">The exception information, if applicable.</param>
    /// <returns>The newly created and configured <see cref="TelemetryRecord"/>.</returns>
    public TelemetryRecord CreateTelemetryRecord(TelemetryCategory category, string label, ZalroRia.Telemetry.TelemetryProperties? properties = null, Exception? exception = null)
    {
        // Consent is checked here and again in SetTelemetryRecord, so callers must accept a null
        // return when telemetry is off.
        if (!_permissionService.IsTelemetryAllowed())
        {
            return null; // Return null if telemetry is not allowed
        }

        var record = new TelemetryRecord
        {
            Category = category,
            Label = label,
            Properties = properties ?? new ZalroRia.Telemetry.TelemetryProperties(),
            Exceptions = new ConcurrentDictionary<string, TelemetryExceptionInfo>(),
            Timestamp = DateTime.UtcNow
        };

        // Compute the unique key for the record
        record.ComputeKey();

        // If an exception is provided, add its details to the record
        if (exception != null)
        {
            var exceptionInfo = new TelemetryExceptionInfo();
            exceptionInfo.IncreaseCount(1);
            var sanitizedMessage = TelemetrySanitizer.Sanitize(exception.Message);
            exceptionInfo.AddMessage(sanitizedMessage);

            var stackTrace = exception.StackTrace ?? string.Empty;
            // Exceptions are grouped by the hash of their stack trace; an exception with no stack
            // trace shares the single "no-stack" bucket.
            var stackTraceKey = string.IsNullOrEmpty(stackTrace)
                ? "no-stack"
                : stackTrace.GetHashCode().ToString();

            record.Exceptions[stackTraceKey] = exceptionInfo;
        }

        return record;
    }

    /// <summary>
    /// Configures and seeds a catch-block telemetry record, then delegates to <see cref="SetTelemetryRecord"/>.
    /// </summary>
    public void SetCatchExceptionTelemetry(
        ZalroRia.Telemetry.TelemetryCategory category,
        string telemetryConstant,
        Exception ex,
        string errorMessage,
        bool includeStackTrace,
        bool limitBypass)
    {
        // A caller-supplied message is prefixed to the exception message, for example "Save
        // failed: Access denied"; a blank one leaves just the exception message.
        var sanitizedMessage = TelemetrySanitizer.Sanitize(
            string.IsNullOrWhiteSpace(errorMessage)
                ? ex.Message
                : $"{errorMessage}: {ex.Message}");

        var sanitizedInner = TelemetrySanitizer.Sanitize(ex.InnerException?.Message);

        var sanitizedStack = string.Empty;
        if (includeStackTrace)
        {
            sanitizedStack = TelemetrySanitizer.Sanitize(ex.ToString());
            // Keeps only the first 30 lines so a deep exception chain cannot produce an oversized
            // property value.
            sanitizedStack = TruncateLines(sanitizedStack, 30);
        }

        // The exception is passed as null because its details already travel in the properties, so
        // no stack-trace entry goes into Exceptions.
        var record = CreateTelemetryRecord(category, telemetryConstant, new ZalroRia.Telemetry.TelemetryProperties
        {
            { TelemetryProperty.CrashType, TelemetrySanitizer.ExceptionSummary(ex) },
            { TelemetryProperty.Message, sanitizedMessage },
            { TelemetryProperty.StackTrace, sanitizedStack },
            { TelemetryProperty.InnerException, sanitizedInner }
        }, exception: null);

        SetTelemetryRecord(record, limitBypass);
    }

    private static string TruncateLines(string text, int maxLines)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // Both CRLF and LF breaks are recognised, but the joined result always uses
        // Environment.NewLine.
        var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        if (lines.Length <= maxLines)
            return text;

        return string.Join(Environment.NewLine, lines.Take(maxLines));
    }

    /// <summary>
    /// Sets and enqueues a <see cref="TelemetryRecord"/> for transmission, applying aggregation and rate-limiting as needed.
    /// </summary>
    /// <param name="record">The record to be enqueued.</param>
    /// <param name="limitBypass">If true, skips rate-limiting checks.</param>
    /// <returns>A completed task.</returns>
    public Task SetTelemetryRecord(TelemetryRecord record, bool limitBypass = false)
    {
        if (!_permissionService.IsTelemetryAllowed())
        {
            return Task.CompletedTask;
        }

        if (record == null || !record.IsValidTelemetryRecord())
        {
            Log.Warn(record == null ? "Record is null" : "Record is not valid");
            return Task.CompletedTask;
        }

        var now = DateTime.UtcNow;

        // Bypassed records skip both spike tracking and cleanup, so they neither count towards a
        // spike nor trigger pruning.
        if (limitBypass)
        {
            AddOrAggregateTelemetryRecord(record);
            return Task.CompletedTask;
        }

        if (IsSpikeDetected(now))
        {
            // A new cooldown starts only after the previous one has ended, so a continuing spike
            // starts spike handling at most once every 200 ms.
            if (_cooldownUntil == null || now >= _cooldownUntil)
            {
                Log.Warn("[Spike Detected] Initiating spike-handling procedures.");
                _cooldownUntil = now.AddMilliseconds(200);
                // Not awaited: the spike handling runs synchronously up to its final delay, then
                // the caller goes on without waiting.
                ManageSpikeAsync(now);
            }
        }

        if (_cooldownUntil != null && now < _cooldownUntil)
        {
            // During cooldown the buffer is capped at 500; later records are dropped rather than
            // replacing older ones.
            if (BufferedQueue.Count >= MaxBufferSize)
            {
                Log.Info($"[Rate Limiting] Pending queue is full ({MaxBufferSize}). Dropping record: {record.Label}");
                return Task.CompletedTask;
            }

            BufferedQueue.Enqueue(record);
            Log.Debug($"[Rate Limiting] Buffering telemetry record during cooldown. Queue Size: {BufferedQueue.Count} | Record: {record.Label} Count: {record.Count} Timestamp: {record.Timestamp}");
            return Task.CompletedTask;
        }

        AddOrAggregateTelemetryRecord(record);

        // Check if processing and cleanup are needed
        if (NeedsCleanup(out var reason))
        {
            Log.Debug($"[Queue Cleanup] {reason} Initiating removal of old records.");
            RemoveOldAndExcessRecords();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds the record to the queue, or aggregates its count and exception data with an existing 
    /// matching record if one is found.
    /// </summary>
    private void AddOrAggregateTelemetryRecord(TelemetryRecord record)
    {
        string key = record.Key;
        // The key comes from ComputeKey, so records with the same key are merged into the first
        // one stored and only its timestamp is refreshed.
        var addedRecord = TelemetryRecord.AddOrUpdate(key, record, (_, existingRecord) =>
        {
            existingRecord.Timestamp = DateTime.UtcNow;
            AggregateRecords(existingRecord, record);
            return existingRecord;
        });
        // Only a newly added record is queued; a merged one is already in the queue by reference,
        // so its updated count goes out with it.
        if (ReferenceEquals(addedRecord, record))
        {
            TelemetryQueue.Enqueue(record);
            Log.Debug($"[New Added] Category={record.Category}, Label={record.Label}, Properties={record.Properties}, Count={record.Count}");
        }
    }

    /// <summary>
    /// Merges the count and exception data of a new record into an existing record.
    /// </summary>
    private static void AggregateRecords(TelemetryRecord existingRecord, TelemetryRecord newRecord)
    {
        existingRecord.IncreaseCount(newRecord.Count);

        if (newRecord.Exceptions.Count > 0)
        {
            foreach (var entry in newRecord.Exceptions)
            {
                var stackTraceKey = entry.Key;
                var newInfo = entry.Value;

                if (existingRecord.Exceptions.TryGetValue(stackTraceKey, out var existingInfo))
                {
                    existingInfo.IncreaseCount(newInfo.Count);
                    foreach (var message in newInfo.Messages)
                    {
                        existingInfo.AddMessage(message);
                    }
                }
                else
                {
                    // The incoming info object is stored directly rather than copied.
                    existingRecord.Exceptions[stackTraceKey] = newInfo;
                }

                Log.Debug($"[Exception Aggregated] Category={existingRecord.Category}, Label={existingRecord.Label}, Properties={existingRecord.Properties}, StackTrace={stackTraceKey}, Updated Count={existingRecord.Exceptions[stackTraceKey].Count}");
            }
        }
        else
        {
            Log.Debug($"[Aggregated] Category={existingRecord.Category}, Label={existingRecord.Label}, Properties={existingRecord.Properties}, Updated Count={existingRecord.Count}");
        }
    }

    /// <summary>
    /// Processes buffered telemetry records by moving them into the main queue in batches.
    /// </summary>
    /// <param name="cancellationToken">Token to allow cancellation of the operation.</param>
    /// <param name="force">Indicates whether to force the processing regardless of cooldown state.</param>
    public async Task ProcessBufferedRecordsAsync(CancellationToken cancellationToken, bool force = false)
    {
        if (BufferedQueue.IsEmpty)
            return;

        if (!force && _cooldownUntil != null && DateTime.UtcNow < _cooldownUntil)
        {
            Log.Trace("[Rate Limiting] Skipping buffered processing due to cooldown.");
            return;
        }

        // Trims the buffer back to 500, dropping the oldest records first.
        while (BufferedQueue.Count > MaxBufferSize)
        {
            if (BufferedQueue.TryDequeue(out var dropped))
            {
                Log.Debug($"[Rate Limiting] Dropped oldest record: {dropped.Label} due to queue limit.");
            }
        }

        // Math.Max(1, 2) always gives 2, so without force the buffer drains two records per 100
        // ms; with force everything goes in one batch.
        int batchSize = force
            ? BufferedQueue.Count
            : Math.Max(1, 2);

        while (!BufferedQueue.IsEmpty)
        {
            var batch = new List<TelemetryRecord>();

            while (batch.Count < batchSize && BufferedQueue.TryDequeue(out var record))
            {
                batch.Add(record);
            }

            foreach (var record in batch)
            {
                AddOrAggregateTelemetryRecord(record);
            }

            try
            {
                // Cancellation stops the drain early; records not yet taken stay in the buffer.
                await Task.Delay(100, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                Log.Warn("Buffered records processing canceled.");
                return;
            }
        }

        Log.Debug($"[Buffer Processing Complete] Remaining pending queue Size: {BufferedQueue.Count}");
    }

    /// <summary>
    /// Determines if a "spike" occurred by counting records logged within the spike window.
    /// </summary>
    /// <param name="now">Current timestamp used to measure the spike window.</param>
    /// <returns>True if the number of records running in exceeds the threshold; otherwise, false.</returns>
    private bool IsSpikeDetected(DateTime now)
    {
        while (_recordTimestamps.TryPeek(out var ts) && ts < now - SpikeDetectionWindow)
        {
            _recordTimestamps.TryDequeue(out _);
        }

        // The check runs before the current timestamp is added, so the 21st record inside the
        // window is the first one flagged.
        bool isSpike = _recordTimestamps.Count >= SpikeThreshold;

        // Enqueue the current timestamp
        _recordTimestamps.Enqueue(now);

        return isSpike;
    }

    /// <summary>
    /// Manages spike scenario by cleaning out stale entries, applying rate-limiting to high count records
    /// and keeping only a limited number of the oldest recent entries.
    /// </summary>
    /// <param name="now">Optional timestamp to use for the spike handling operation.</param>
    /// <returns>A task that completes when spike management is finished.</returns>
    private async Task ManageSpikeAsync(DateTime? now = null)
    {
        now ??= DateTime.UtcNow;
        var windowStart = now.Value - SpikeDetectionWindow;

        int removedCount = 0;
        // Removes at most 20 dictionary entries that are outside the window or have reached 20
        // merges; a later record with one of these keys starts a fresh entry instead of merging.
        var staleKeys = TelemetryRecord
            .Where(kvp => kvp.Value.Timestamp < windowStart || kvp.Value.Count >= SpikeThreshold)
            .Take(SpikeThreshold)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var key in staleKeys)
        {
            if (TelemetryRecord.TryRemove(key, out _))
            {
                removedCount++;
            }

            if (removedCount >= SpikeThreshold)
                break;
        }

        int keptCount = 0;
        var keptRecords = new Queue<TelemetryRecord>(SpikeThreshold);

        // Rebuilds the main queue keeping at most 20 records that are both recent and below the
        // count threshold, in their original order; all the others are dropped.
        while (TelemetryQueue.TryDequeue(out var record))
        {
            if (record == null)
            {
                Log.Debug("[Spike Handling] Encountered null record in the queue. Removing it.");
                continue;
            }

            bool isRecent = record.Timestamp >= windowStart;
            bool isBelowThreshold = record.Count < SpikeThreshold;

            if (isRecent && isBelowThreshold && keptCount < SpikeThreshold)
            {
                keptRecords.Enqueue(record);
                keptCount++;
                continue;
            }
            else if (!isRecent)
            {
                var timestampAge = now.Value - record.Timestamp;
                Log.Debug($"[Spike Handling] Removed outdated record: '{record.Label}' (Count={record.Count}, Age={timestampAge.TotalSeconds:F1}s) - exceeds window of {SpikeDetectionWindow.TotalSeconds}s");
            }
            else if (!isBelowThreshold)
            {
                Log.Debug($"[Spike Handling] Removed high-count record: '{record.Label}' (Count={record.Count}) - exceeded threshold ({SpikeThreshold})");
            }
            else
            {
                Log.Debug($"[Spike Handling] Skipped record: '{record.Label}' (Timestamp={record.Timestamp}) - spike queue full (limit {SpikeThreshold})");
            }

            // A dropped record's dictionary entry goes too, so a later record with its key is queued again.
            if (TelemetryRecord.TryGetValue(record.Key, out var mapped) && ReferenceEquals(mapped, record))
            {
                TelemetryRecord.TryRemove(record.Key, out _);
            }
        }

        while (keptRecords.Count > 0)
        {
            TelemetryQueue.Enqueue(keptRecords.Dequeue());
        }

        // The spike handling has already finished before this delay, so the delay only postpones
        // completion of the returned task.
        await Task.Delay(500);
    }

    /// <summary>
    /// Checks whether the queue exceeds defined maximum size or contains outdated records.
    /// </summary>
    /// <param name="reason">Outputs the specific reason why cleanup is needed.</param>
    /// <returns>True if cleanup is needed; otherwise, false.</returns>
    private bool NeedsCleanup(out string reason)
    {
        reason = null;

        // Check if the queue exceeds its maximum size
        if (TelemetryQueue.Count > MaxQueueSize)
        {
            reason = $"Queue size exceeded: {TelemetryQueue.Count}/{MaxQueueSize}";
            return true;
        }

        // Check the oldest record for age
        if (TelemetryQueue.TryPeek(out var oldestRecord) &&
            oldestRecord.Timestamp <= DateTime.UtcNow - MaxRecordAge)
        {
            reason = "Some records are outdated.";
            return true;
        }

        return false;
    }


    /// <summary>
    /// Cleans up the telemetry record queue by removing outdated records and enforcing size constraints.
    /// </summary>
    private void RemoveOldAndExcessRecords()
    {
        // Cleaner output is built before the queue is emptied; records added by other threads
        // between these steps are lost.
        var cleanedRecords = _cleaner.CleanTelemetryRecords(TelemetryQueue).CombineAll();

        while (TelemetryQueue.TryDequeue(out _))
        {
        }

        foreach (var cleanedRecord in cleanedRecords)
        {
            TelemetryQueue.Enqueue(cleanedRecord);
        }

        // Remove stale records from the fingerprint dictionary
        HashSet<string> retainedKeys = new(cleanedRecords.Select(r => r.Key));
        // Dictionary entries for records the cleaner removed are dropped so that later records
        // with those keys are queued again instead of merging into a record no longer in the
        // queue.
        foreach (var key in TelemetryRecord.Keys)
        {
            if (!retainedKeys.Contains(key))
                TelemetryRecord.TryRemove(key, out _);
        }

        // Buffered records whose key is not among the kept records are dropped as well.
        BufferedQueue = new ConcurrentQueue<TelemetryRecord>(BufferedQueue.Where(p => retainedKeys.Contains(p.Key)));
    }
}
