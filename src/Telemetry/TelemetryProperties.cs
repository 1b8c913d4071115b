namespace ZalroRia.Telemetry
{
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Represents a collection of telemetry properties with values.
    /// </summary>
    public class TelemetryProperties : IEnumerable<KeyValuePair<TelemetryProperty, TelemetryPropertyValue>>, IEquatable<TelemetryProperties>
    {
        /// <summary>
        /// There is one value per property, so adding a key that already exists replaces its value
        /// and does not raise an error.
        /// </summary>
        private readonly Dictionary<TelemetryProperty, TelemetryPropertyValue> properties = new();

        /// <summary>
        /// Gets the number of properties in the collection.
        /// </summary>
        public int Count => properties.Count;

        /// <summary>
        /// Gets or sets the value of a telemetry property.
        /// </summary>
        /// <param name="property">The property to get or set.</param>
        /// <returns>The value of the property.</returns>
        public TelemetryPropertyValue this[TelemetryProperty property]
        {
            // Reading a property that is not present throws KeyNotFoundException, so check with
            // Contains first.
            get => properties[property];
            set => properties[property] = value;
        }

        /// <summary>
        /// Adds a telemetry property with a string value.
        /// </summary>
        /// <param name="property">The telemetry property.</param>
        /// <param name="value">The string value.</param>
        public void Add(TelemetryProperty property, string value)
        {
            // Despite the name, this method overwrites an existing entry instead of throwing on a
            // duplicate key.
            properties[property] = TelemetryPropertyValue.Create(value);
        }

        /// <summary>
        /// Adds a telemetry property with a TelemetryPropertyValue.
        /// </summary>
        /// <param name="property">The telemetry property.</param>
        /// <param name="value">The TelemetryPropertyValue.</param>
        public void Add(TelemetryProperty property, TelemetryPropertyValue value)
        {
            properties[property] = value;
        }

        /// <summary>
        /// Appends the properties from another TelemetryProperties collection to this one.
        /// </summary>
        /// <param name="telemetryProperties">The TelemetryProperties collection to append.</param>
        /// <returns>The current TelemetryProperties instance.</returns>
        public TelemetryProperties Append(TelemetryProperties telemetryProperties)
        {
            // A null argument leaves this collection unchanged. On a key collision, the value from
            // the argument wins.
            if (telemetryProperties is not null)
            {
                foreach (var kvp in telemetryProperties)
                {
                    properties[kvp.Key] = kvp.Value;
                }
            }

            // Returns this instance so that calls can be chained. The argument is copied in, and
            // this collection itself is modified.
            return this;
        }

        /// <summary>
        /// Checks if the property exists in the collection.
        /// </summary>
        /// <param name="property">The property to check.</param>
        /// <returns>True if the property exists, false otherwise.</returns>
        public bool Contains(TelemetryProperty property)
        {
            return properties.ContainsKey(property);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An enumerator for the collection.</returns>
        public IEnumerator<KeyValuePair<TelemetryProperty, TelemetryPropertyValue>> GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<TelemetryProperty, TelemetryPropertyValue>>)properties).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Two collections are equal when they hold the same keys with the same string values,
        /// whatever order the entries are in. GetHashCode is not overridden, so do not use this
        /// type as a hash key on the strength of this equality.
        /// </summary>
        public bool Equals(TelemetryProperties? other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (properties.Count != other.properties.Count)
            {
                return false;
            }

            // If a value in this collection is null, reading property.Value.Value throws.
            return properties.All(property =>
                other.properties.TryGetValue(property.Key, out var otherValue)
                && property.Value.Value == otherValue.Value);
        }

        public override string ToString()
        {
            // A null value object is printed as the text "null" instead of throwing.
            return string.Join(", ", properties.Select(kvp => $"{kvp.Key}: {kvp.Value?.Value ?? "null"}"));
        }
    }

    internal static class TelemetryPropertiesExtensions
    {
        public static IEnumerable<(TelemetryProperty Key, TelemetryPropertyValue Value)> AsTuple(this IEnumerable<KeyValuePair<TelemetryProperty, TelemetryPropertyValue>> properties)
        {
            return properties.Select(x => (x.Key, x.Value));
        }

        public static IEnumerable<(TelemetryProperty, TelemetryPropertyValue)> With(this IEnumerable<(TelemetryProperty Key, TelemetryPropertyValue Value)> properties, TelemetryProperty property, TelemetryPropertyValue value)
        {
            return properties.Append((property, value));
        }

        /// <summary>
        /// Keys are converted with ToString, so two properties with the same text would make
        /// ToDictionary throw on the duplicate key.
        /// </summary>
        public static IDictionary<string, string> ToStringDictionary(this IEnumerable<(TelemetryProperty Key, TelemetryPropertyValue Value)> properties)
        {
            return properties.ToDictionary(x => x.Key.ToString(), x => x.Value.Value);
        }
    }
}
