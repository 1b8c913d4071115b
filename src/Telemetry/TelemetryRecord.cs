/*
 * Describes one telemetry event. Key is a text identity built from Category, Label and the
 * property pairs, and Count starts at 1 and is raised with Interlocked so concurrent increments
 * are not lost.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace ZalroRia.Telemetry
{
    public class TelemetryRecord
    {
        public TelemetryCategory Category { get; set; }       
        public string Label { get; set; }                     
        public string Key { get; private set; }               
        public TelemetryProperties Properties { get; set; }   
        public ConcurrentDictionary<string, TelemetryExceptionInfo> Exceptions { get; set; } = new ConcurrentDictionary<string, TelemetryExceptionInfo>();  
        private int _count = 1; // Default count is 1

        public DateTime Timestamp { get; set; }

        public TelemetryRecord()
        {
            ComputeKey();
        }

        /// <summary>
        /// Called from the constructor before an object initializer assigns Category, Label or
        /// Properties, so whoever sets them afterwards must call this again. Example: a category
        /// printing as X, label Save, and properties A=1 and B with a null value give
        /// X_Save_A:1,B:null; with no properties the key ends in an underscore.
        /// </summary>
        public void ComputeKey()
        {
            var propertiesKeyValues = Properties?.Select(kvp => $"{kvp.Key}:{kvp.Value?.Value ?? "null"}") ?? Enumerable.Empty<string>();
            string propertiesKey = string.Join(",", propertiesKeyValues);
            Key = $"{Category}_{Label}_{propertiesKey}";
        }

        public int Count => _count;

        // Method to safely increment the count
        public void IncreaseCount(int value)
        {
            Interlocked.Add(ref _count, value);
        }

        /// <summary>
        /// Rejects a record when Label is null or empty, Category is not a defined enum value, a
        /// property key prints as empty, or there are more than ten exceptions; exactly ten still
        /// passes.
        /// </summary>
        public bool IsValidTelemetryRecord()
        {
            // Sjekk om 'Label' er satt
            if (string.IsNullOrEmpty(Label))
            {
                return false;
            }

            // Sjekk om 'Category' er gyldig enum-verdi
            if (!Enum.IsDefined(typeof(TelemetryCategory), Category))
            {
                return false;
            }

            // Sjekk om 'Properties' er satt og validere dem
            if (Properties != null)
            {
                foreach (KeyValuePair<TelemetryProperty, TelemetryPropertyValue> property in Properties)
                {
                    if (string.IsNullOrEmpty(property.Key.ToString()))
                    {
                        return false;
                    }
                }
            }

            // Sjekk om 'Exceptions' er satt og har gyldige oppføringer
            if (Exceptions != null && Exceptions.Count > 10)
            {
                return false;
            }

            return true;
        }
    }
}
