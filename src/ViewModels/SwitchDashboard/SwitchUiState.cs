namespace ZalroRia.ViewModels.SwitchDashboard;

/// <summary>
/// Represents the UI state of the switch based on connectivity and authentication.
/// </summary>
public enum SwitchUiState
{
    /// <summary>
    /// Switch is offline - red background, red power icon.
    /// </summary>
    Offline,

    /// <summary>
    /// Switch is online but not authenticated - red background, yellow power icon.
    /// </summary>
    OnlineNotAuthenticated,

    /// <summary>
    /// Switch is online and authenticated - green background, green power icon.
    /// </summary>
    OnlineAuthenticated,

    /// <summary>
    /// Grace period — reboot issued, login blocked.
    /// </summary>
    Rebooting,

    /// <summary>
    /// Switch address is in a different subnet than the local NIC.
    /// </summary>
    DifferentSubnet
}
