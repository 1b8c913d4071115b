namespace ZalroRia.Telemetry
{
    /// <summary>
    /// Provides the functionality to set and check telemetry permission preferences.  
    /// This is an interface to support testability.
    /// </summary>
    public interface ITelemetryPermissionService
    {
        /// <summary>
        /// Telemetry is sent only when this returns true.
        /// </summary>
        bool IsTelemetryAllowed();

        void SetTelemetryAllowed(bool isTelemetryAllowed);
    }
}
