namespace ZalroRia.Telemetry
{
    /// <summary>
    /// Represents a value of a telemetry property.
    /// </summary>
    public class TelemetryPropertyValue
    {
        /// <summary>
        /// The actual value stored in the property.
        /// </summary>
        public virtual string Value { get; }

        /// <summary>
        /// Protected constructor for inheritance and factory methods.
        /// </summary>
        /// <param name="value">The string value of the property.</param>
        protected TelemetryPropertyValue(string value)
        {
            // The value is stored as given, and null is not rejected here.
            Value = value;
        }

        /// <summary>
        /// Implicitly converts a string to a TelemetryPropertyValue.
        /// Useful for adding properties with string values.
        /// </summary>
        /// <param name="value">The string value.</param>
        public static implicit operator TelemetryPropertyValue(string value)
        {
            return Create(value);
        }
        
        /// <summary>
        /// Factory method to create a TelemetryPropertyValue from a string.
        /// </summary>
        /// <param name="value">The string value.</param>
        public static TelemetryPropertyValue Create(string value)
        {
            return new TelemetryPropertyValue(value);
        }
    }
}
