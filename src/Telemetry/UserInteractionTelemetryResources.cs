namespace ZalroRia.Telemetry;

/// <summary>
/// Contains constant string values used for telemetry tracking of user interactions in the ZalroRia.
/// These values represent specific UI elements and actions that are monitored for telemetry purposes.
/// </summary>
public static class UserInteractionTelemetryResources
{
    /// <summary>
    /// Each property builds its string on every read, so the values are compared by content and
    /// never by reference. The spacing and case vary between entries, for example
    /// "SwitchSelectionControl" against "Switch Login Control", and should be kept as they are.
    /// </summary>
    public static string BackupToolPage => "BackupTool Page";
    public static string OpenManual => "Open Manual";

    public static string AcsUserControl => "ACS User Control";
    public static string DownloadAcs => "Download ACS";
    public static string StartAcs => "Start ACS";
    public static string CancelAcsDownload => "Cancel ACS Download";

    public static string SwitchFirmwareControl => "Switch Firmware Control";

    public static string SupportPage => "Support Page";
    public static string ContactSupport => "Contact Support";
    public static string ProductPage => "Product Page";
    public static string ManualHyperLink => "Manual HyperLink";

    /// <summary>
    /// This key has no spaces, unlike the other control names.
    /// </summary>
    public static string SwitchSelectionControl => "SwitchSelectionControl";
    public static string SelectIp => "IP-address selected";
    public static string ContinueSearching => "Continue searching";
    public static string CancelSearch => "Cancel switch detection";
    
    public static string SwitchLoginControl => "Switch Login Control";
    public static string Login => "Login";
    public static string CancelLogin => "Cancel Login";
    
    public static string NetworkPage => "Network Page";
    public static string OpenNetworkTopology => "Open Network Topology";
    
}
