namespace ZalroRia.Telemetry
{
    /// <summary>
    /// Traffic level enum for network speed indication.
    /// </summary>
    public enum TrafficLevel
    {
        /// <summary>
        /// Consumers must compare by member name, not by ordinal: High comes first here, so
        /// ordering levels by their numeric value runs from fastest to slowest.
        /// </summary>
        High,
        Normal,
        Low
    }
}
