namespace ZalroRia.Utils
{
    /// <summary>
    /// Defines network connectivity monitoring: current state plus change notifications.
    /// </summary>
    public interface INetworkConnectivityService : IDisposable
    {
        /// <summary>
        /// Raised after connectivity initialization and on each real internet availability change.
        /// Event args are ignored; subscribers should re-read <see cref="IsInternetAvailable"/>.
        /// </summary>
        event EventHandler<bool> InternetAvailabilityChanged;

        /// <summary>Whether the system is connected to the internet.</summary>
        bool IsInternetAvailable { get; }

        /// <summary>
        /// Initializes connectivity state by sampling current network state and possibly showing a message box. Call once at startup.
        /// </summary>
        Task InitializeAsync(CancellationToken cancellationToken = default);
    }
}
