namespace ZalroRia.Telemetry
{
    /// <summary>
    /// Provides abstraction for monitoring user interactions and internet availability.
    /// </summary>
    public interface IUserInteractionHandler
    {
        /// <summary>
        /// Kept current only while monitoring is running.
        /// </summary>
        bool IsInternetAvailable { get; }

        void AttachHandleUserInteraction();

        void DetachHandleUserInteraction();

        void StartMonitoringInternetAvailability();

        void StopMonitoringInternetAvailability();
    }
}
