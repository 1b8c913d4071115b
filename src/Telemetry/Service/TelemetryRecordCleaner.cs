/*
 * Filters telemetry records by age into four buckets, then trims the total to a set size. Records
 * older than the maximum age are dropped. Crash, error and warning records are kept only if they
 * are at most three days old, and every other label goes to General. If the total is still over
 * the limit, the oldest records are removed, starting with General, then Warning, Error and Crash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalroRia.Utils;

namespace ZalroRia.Telemetry.Service
{
    /// <summary>
    /// Cleans transient telemetry records based on queue capacity and expiration logic.
    /// </summary>
    public class TelemetryRecordCleaner
    {
        private readonly int _maxQueueSize;
        private readonly TimeSpan _maxRecordAge;

        /// <summary>
        /// Narrower window for the three labelled buckets: such records older than this are dropped
        /// even if they pass the _maxRecordAge check.
        /// </summary>
        private static readonly TimeSpan MaxRecordAgeForPriorityQueue = TimeSpan.FromDays(3);

        public TelemetryRecordCleaner(int maxQueueSize, TimeSpan maxRecordAge)
        {
            _maxQueueSize = maxQueueSize;
            _maxRecordAge = maxRecordAge;
        }

        public RecordBuckets CleanTelemetryRecords(IEnumerable<TelemetryRecord> records)
        {
            // One timestamp is taken so that every record is compared against the same cut-offs.
            var now = DateTime.UtcNow;

            var grouped = FilterAndGroupRecentRecords(records, now);

            if (grouped.TotalCount > _maxQueueSize)
            {
                TrimToMaxSize(grouped);
            }

            return grouped;
        }

        /// <summary>
        /// Priority records order Crash -> Error -> Warning -> General
        /// </summary>
        private RecordBuckets FilterAndGroupRecentRecords(IEnumerable<TelemetryRecord> records, DateTime now)
        {
            var buckets = new RecordBuckets();

            foreach (var record in records)
            {
                if (record.Timestamp < now - _maxRecordAge)
                    continue;

                // With _maxRecordAge of 7 days, a crash record 5 days old passes the first check
                // but fails this one and is dropped, while a general record of the same age is
                // kept.
                bool isRecent = record.Timestamp >= now - MaxRecordAgeForPriorityQueue;

                switch (record.Label)
                {
                    case "CrashOccurred":
                        if (isRecent)
                            buckets.Crash.Add(record);
                        break;

                    case "ErrorOccurred":
                        if (isRecent)
                            buckets.Error.Add(record);
                        break;

                    case "WarningOccurred":
                        if (isRecent)
                            buckets.Warning.Add(record);
                        break;

                    default:
                        buckets.General.Add(record);
                        break;
                }
            }

            Log.Info($"[Filtered] Crash={buckets.Crash.Count}, Error={buckets.Error.Count}, Warning={buckets.Warning.Count}, General={buckets.General.Count}");
            return buckets;
        }

        private void TrimToMaxSize(RecordBuckets records)
        {
            // Example: a total of 120 with a maximum of 100 gives toTrim 20; if General holds 15
            // and Warning 10, all 15 general records and the 5 oldest warnings are removed.
            int toTrim = Math.Max(0, records.TotalCount - _maxQueueSize);

            void Trim(List<TelemetryRecord> list)
            {
                int removeCount = Math.Min(toTrim, list.Count);
                if (removeCount <= 0)
                    return;

                // Oldest first
                list.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));
                list.RemoveRange(0, removeCount);
                // The shared counter carries the remainder into the next bucket; once it reaches
                // zero, later calls return without sorting.
                toTrim -= removeCount;
            }

            // Note the priority order
            Trim(records.General);
            Trim(records.Warning);
            Trim(records.Error);
            Trim(records.Crash);
        }

        public class RecordBuckets
        {
            public List<TelemetryRecord> Crash { get; } = new();
            public List<TelemetryRecord> Error { get; } = new();
            public List<TelemetryRecord> Warning { get; } = new();
            public List<TelemetryRecord> General { get; } = new();

            public int TotalCount => Crash.Count + Error.Count + Warning.Count + General.Count;

            public List<TelemetryRecord> CombineAll()
            {
                // Output order is Crash, Error, Warning, General.
                return Crash.Concat(Error).Concat(Warning).Concat(General).ToList();
            }
        }
    }
}
