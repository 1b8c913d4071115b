
/*
 * Plain data holders with no behavior: Translations gathers one object per area of the app, each
 * holding nullable display strings, and SwitchApiData carries four loose text fields. Every
 * property is nullable with a public setter and no initial value, so an object filled from
 * incomplete data keeps null for each absent entry. A reader must therefore guard both the section
 * and the string, as in Translations.Wizard?.ComputerName ?? fallback. Nothing here validates,
 * formats, joins or picks strings; other code fills these objects and reads them member by member.
 */
namespace ZalroRia.DataModels;

/// <summary>
/// Four independent text fields with lowercase names and no parsing. Version and date stay raw
/// strings, so comparing versions as text gives ordinal order, where "1.10" sorts before "1.9"
/// because the character 1 ranks below 9.
/// </summary>
public class SwitchApiData {
    public string? tag { get; set; }
    public string? version { get; set; }
    public string? date { get; set; }
    public string? product { get; set; }
}
/// <summary>
/// Root of the text tree: each property is a separate section object. A section missing from the
/// filled data stays null, so no section can be assumed present just because another one is.
/// </summary>
public class Translations
{
    public Common? Common { get; set; }
    public ManualPage? ManualPage { get; set; }
    public SupportPage? SupportPage { get; set; }
    public SettingsPage? SettingsPage { get; set; }
    public SwitchDashBoard? SwitchDashBoard { get; set; }
    public UpdateControls? UpdateControls { get; set; }
    public AutoUpdate? AutoUpdate { get; set; }
    public SwitchControl? SwitchControl { get; set; }
    /// <summary>
    /// The property is named Login while its type is SwitchLogin, so callers, and any binding by
    /// property name, reach this section as Login.
    /// </summary>
    public SwitchLogin? Login { get; set; }
    public Acs? Acs { get; set; }
    public AcsProDialog? AcsProDialog { get; set; }
    public Acs5InfoPage? Acs5InfoPage { get; set; }
    public Wizard? Wizard { get; set; }
    public ScvControl? ScvControl { get; set; }
    public AcsBackupTool? AcsBackupTool { get; set; }
    public WrongSubnetHelp? WrongSubnetHelp { get; set; }
    public Uninstall? Uninstall { get; set; }
    public SystemReport? SystemReport { get; set; }
}

/// <summary>
/// Generic words such as Next, Back, Ok and Retry are held once here rather than in each section. A
/// null entry is not replaced by an empty string or any other default in this type.
/// </summary>
public class Common {
    public string? Next { get; set; }
    public string? Back { get; set; }
    public string? Cancel { get; set; }
    public string? Close { get; set; }
    public string? Yes { get; set; }
    public string? No { get; set; }
    public string? Ok { get; set; }
    public string? Confirm { get; set; }
    public string? Accept { get; set; }
    public string? Retry { get; set; }
    public string? Information { get; set; }
    public string? Error { get; set; }
    public string? Warning { get; set; }
    public string? Question { get; set; }
    public string? Home { get; set; }
    public string? About { get; set; }
    public string? WelcomeHeader { get; set; }
    public string? LicenseAgreement { get; set; }
    public string? ReadMore { get; set; }
    public string? DontShowAgain { get; set; }
    public string? Waiting { get; set; }
    public string? ErrorOccurred { get; set; }
    public string? TryAgain { get; set; }
    public string? Created { get; set; }
    public string? Copying { get; set; }
    public string? Copied { get; set; }
    public string? Status { get; set; }
    public string? Browse { get; set; }
    public string? Unknown { get; set; }
}

/// <summary>
/// Title, body and link text for one block. SupportPage has its own ManualTitle, ManualText and
/// ManualHyperlink, so the two sets are filled and read separately, and editing one leaves the
/// other unchanged.
/// </summary>
public class ManualPage {
    public string? Title { get; set; }
    public string? Text { get; set; }
    public string? Hyperlink { get; set; }
}

/// <summary>
/// Support texts come in name and info pairs, ContactSupport with ContactSupportInfo and
/// ProductPage with ProductPageInfo, and each is stored as a separate string.
/// </summary>
public class SupportPage {
    public string? Title { get; set; }
    public string? Support { get; set; }
    public string? ContactSupport { get; set; }
    public string? ContactSupportInfo { get; set; }
    public string? ProductPage { get; set; }
    public string? ProductPageInfo { get; set; }
    public string? CreateReport { get; set; }
    public string? CreateZipFileWithReport { get; set; }
    public string? LocatedInDocumentsFolder { get; set; }
    public string? ManualTitle { get; set; }
    public string? ManualText { get; set; }
    public string? ManualHyperlink { get; set; }
}

/// <summary>
/// Texts for generating a report. Its SwitchUnavailable and AccessDenied are its own properties,
/// distinct from the same names in SwitchDashBoard, SwitchControl and AcsBackupTool.
/// </summary>
public class SystemReport {
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? IncludeSwitchLogs { get; set; }
    public string? SwitchLogsDescription { get; set; }
    public string? SwitchUnavailable { get; set; }
    public string? LogIn { get; set; }
    public string? Generate { get; set; }
    public string? Generating { get; set; }
    public string? FooterDescription { get; set; }
    public string? FileName { get; set; }
    public string? Folder { get; set; }
    public string? SelectFolder { get; set; }
    /// <summary>
    /// Each failing outcome has its own message: invalid name, invalid folder, timeout, general
    /// failure, access denied, link failure and missing logs. There is no shared error string with
    /// a variable part.
    /// </summary>
    public string? InvalidFileName { get; set; }
    public string? InvalidFolder { get; set; }
    public string? GenerationTimeout { get; set; }
    public string? GenerationFailed { get; set; }
    public string? AccessDenied { get; set; }
    public string? LinkOpenFailed { get; set; }
    public string? SwitchLogsMissing { get; set; }
}

/// <summary>
/// Settings texts are grouped by the card comments below. The error block holds one message per
/// failing operation, such as reading, saving, checking for updates or restarting.
/// </summary>
public class SettingsPage {
    // General group (top card): rerun wizard
    public string? SettingsTitle { get; set; }
    public string? RerunWizard { get; set; }
    public string? RerunWizardMessage { get; set; }
    public string? RerunWizardDialog { get; set; }

    // Auto update card
    public string? AutoUpdateTitle { get; set; }
    public string? AutoUpdateBody { get; set; }
    public string? CheckNow { get; set; }

    // Telemetry card
    public string? TelemetryTitle { get; set; }
    public string? TelemetryBody { get; set; }
    public string? TelemetryCheckBox { get; set; }

    // Switch account card
    public string? SwitchAccountTitle { get; set; }
    public string? SwitchAccountBody { get; set; }

    // Error messages
    public string? SettingsReadFailed { get; set; }
    public string? SettingsSaveFailed { get; set; }
    public string? UpdateCheckFailed { get; set; }
    public string? UpdatePresentationFailed { get; set; }
    public string? TelemetryNotSaved { get; set; }
    public string? LogoutCredentialsRemain { get; set; }
    public string? RestartFailed { get; set; }
    public string? ParentWindowNotFound { get; set; }
}

/// <summary>
/// The largest section, with every group sharing one flat class, so a new entry must not reuse a
/// name already here. Manual and NotApplicable, for example, already sit in the power group.
/// </summary>
public class SwitchDashBoard {
    public string? Title { get; set; }
    public string? UpTime { get; set; }
    public string? Version { get; set; }
    public string? SerialNumber { get; set; }
    public string? SystemLogs { get; set; }
    /// <summary>
    /// Export and Reboot each pair with a separate Prompt string, so the button text and the
    /// question can differ.
    /// </summary>
    public string? Export { get; set; }
    public string? ExportPrompt { get; set; }
    public string? SwitchReady { get; set; }
    public string? SwitchUnavailable { get; set; }
    public string? Reboot { get; set; }
    public string? RebootPrompt { get; set; }
    public string? Updating { get; set; }

    // Device info and port status fields
    public string? DeviceInfo { get; set; }
    /// <summary>
    /// NotAvailable, NotApplicable and McuPortUnavailable are three distinct strings; choosing
    /// among them is left to the code reading this section.
    /// </summary>
    public string? NotAvailable { get; set; }
    public string? Ports { get; set; }
    public string? Bitrate { get; set; }
    public string? SwitchUplink { get; set; }
    public string? NetworkOverview { get; set; }
    public string? IpAddress { get; set; }
    public string? Subnet { get; set; }
    public string? Gateway { get; set; }
    public string? PrimaryDns { get; set; }
    public string? SecondaryDns { get; set; }

    // DHCP card fields
    public string? DhcpOverview { get; set; }
    public string? DhcpPool { get; set; }
    public string? StartIp { get; set; }
    public string? EndIp { get; set; }
    public string? DhcpLeases { get; set; }
    public string? DhcpStatus { get; set; }
    /// <summary>
    /// Active and Inactive also exist in Wizard; the two pairs are separate properties and may hold
    /// different text.
    /// </summary>
    public string? Active { get; set; }
    public string? Inactive { get; set; }
    public string? MultipleDhcp { get; set; }

    // Power Management card fields
    public string? PowerManagement { get; set; }
    public string? PoeUsage { get; set; }
    public string? PowerRequest { get; set; }
    public string? AllocatePower { get; set; }
    /// <summary>
    /// Actual and Reserved sit beside AllocatePower and PoeUsage as plain labels; no power figures
    /// or units are stored in this class.
    /// </summary>
    public string? Actual { get; set; }
    public string? Reserved { get; set; }
    public string? PowerPolicy { get; set; }
    public string? PoeClass { get; set; }
    public string? PoeClassTooltip { get; set; }
    public string? ManualPoeTooltip { get; set; }
    public string? LinkLayerTooltip { get; set; }
    public string? Manual { get; set; }
    public string? NotApplicable { get; set; }

    public string? Lldp { get; set; }
    public string? Options { get; set; }

    // Port Control card fields
    public string? PortControl { get; set; }
    public string? PortsOn { get; set; }
    public string? PortsOff { get; set; }
    /// <summary>
    /// On and off each have a title and a message, four strings in total, so the two outcomes never
    /// share text.
    /// </summary>
    public string? PortMessageOnTitle { get; set; }
    public string? PortMessageOffTitle { get; set; }
    public string? PortOnMessage { get; set; }
    public string? PortOffMessage { get; set; }
    public string? RunningConfigMessage { get; set; }
    public string? DiscoveryExpired { get; set; }
    public string? BuiltInPoeSwitch { get; set; }
    public string? BuiltInPoeMenu { get; set; }
    public string? PowerAllocationMethod { get; set; }
    public string? TurnAllPoePorts { get; set; }
    public string? PoePortTable { get; set; }
    // Generic port-level table headers / bodies
    public string? Port { get; set; }
    public string? Poe { get; set; }
    public string? Priority { get; set; }
    /// <summary>
    /// The Watts entries hold header text only; this class carries no readings and no unit
    /// conversion.
    /// </summary>
    public string? BudgetWatts { get; set; }
    public string? PowerConsumptionWatts { get; set; }
    public string? PowerRequestedWatts { get; set; }
    public string? DetectedPoeClass { get; set; }
    public string? McuRegisterBudget { get; set; }
    /// <summary>
    /// Powered and unpowered are separate strings, and the per-port unavailable case below is a
    /// third, so three port states each have their own text.
    /// </summary>
    public string? PortPowered { get; set; }
    public string? PortUnpowered { get; set; }
    // MCU driver state card / per-port "unavailable" status
    public string? McuDriverUnavailableTitle { get; set; }
    public string? McuDriverUnavailableMessage { get; set; }
    public string? McuPortUnavailable { get; set; }
}

/// <summary>
/// One string per stage an update can show, from checking through download, integrity check,
/// unpacking and install. Download, integrity, install and update each have a separate failure
/// text. Nothing here enforces the order of stages.
/// </summary>
public class UpdateControls {
    public string? Version { get; set; }
    public string? VersionIsLatest { get; set; }
    public string? VersionAvailable { get; set; }
    public string? NewVersion { get; set; }
    public string? NewArtVersion { get; set; }
    public string? UpdateAvailable { get; set; }
    public string? NoUpdateAvailable { get; set; }
    public string? InfoNotAvailable { get; set; }
    public string? Download { get; set; }
    public string? DownloadLatest { get; set; }
    public string? DotNetUpdate { get; set; }
    public string? DownloadAndInstall { get; set; }
    public string? DownloadFailed { get; set; }
    public string? CheckIntegrity { get; set; }
    public string? CheckIntegrityFailed { get; set; }
    public string? UnpackFiles { get; set; }
    public string? Installing { get; set; }
    public string? InstallationFailed { get; set; }
    public string? NotInstalled { get; set; }
    public string? StartAnyway { get; set; }
    /// <summary>
    /// NoInternet and ServiceUnavailable are kept apart, so a lost connection and an unreachable
    /// service can read differently.
    /// </summary>
    public string? NoInternet { get; set; }
    public string? ServiceUnavailable { get; set; }
    public string? ReadReleaseNotes { get; set; }
    public string? Booting { get; set; }
    public string? Restarting { get; set; }
    public string? UpdateReady { get; set; }
    public string? Update { get; set; }
    /// <summary>
    /// Updating is also declared in SwitchDashBoard; each section keeps its own copy.
    /// </summary>
    public string? Updating { get; set; }
    public string? UpdateFailed { get; set; }
    public string? Configure { get; set; }
    public string? Launch { get; set; }
    public string? WrongSubnet { get; set; }
}

/// <summary>
/// A one-string section. When the section is absent, Translations.AutoUpdate is null and
/// CheckAutomatically cannot be reached without a null check.
/// </summary>
public class AutoUpdate {
    public string? CheckAutomatically { get; set; }
}

/// <summary>
/// Texts for finding, picking and opening a switch. CredentialsTooltip has Bezel and Top variants,
/// stored as three separate strings.
/// </summary>
public class SwitchControl {
    public string? BuiltInSwitch { get; set; }
    public string? Switch { get; set; }
    public string? ConfigureSwitch { get; set; }
    public string? ManageBuiltInSwitch { get; set; }
    public string? OpenSwitchConfig { get; set; }
    public string? SwitchUnavailable { get; set; }
    public string? DeterminingVersion { get; set; }
    public string? CredentialsTooltip { get; set; }
    public string? CredentialsTooltipBezel { get; set; }
    public string? CredentialsTooltipTop { get; set; }
    public string? DownloadingFirmware { get; set; }
    public string? RestartDiscovery { get; set; }
    public string? ShowMoreDetails { get; set; }
    public string? SwitchesDetected { get; set; }
    public string? SelectIp { get; set; }
    public string? ContinueSearching { get; set; }
    public string? Select { get; set; }
    /// <summary>
    /// LastKnownIpLabel and DifferentSubnetLabel are plain labels; no address or subnet value is
    /// held here.
    /// </summary>
    public string? LastKnownIpLabel { get; set; }
    public string? DifferentSubnetLabel { get; set; }
}

/// <summary>
/// Login errors are split by outcome: wrong password, general error, canceled, locked and missing
/// token. LoginDescription has separate variants for the dashboard, firmware and system report, so
/// a new context needs its own property.
/// </summary>
public class SwitchLogin {
    public string? IncorrectPassword { get; set; }
    public string? LoginError { get; set; }
    public string? LoginCanceled { get; set; }
    public string? AccountLocked { get; set; }
    public string? LoginTitle { get; set; }
    public string? LoginPopupTitle { get; set; }
    public string? LoginDescription { get; set; }
    public string? LoginDescriptionDashboard { get; set; }
    public string? LoginDescriptionFirmware { get; set; }
    public string? LoginDescriptionSystemReport { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? NoToken { get; set; }
    public string? RememberMe { get; set; }
    public string? Logout { get; set; }
}

/// <summary>
/// Product names are settable strings rather than constants, so whatever the filled data holds is
/// what callers display.
/// </summary>
public class Acs {
    public string? AcsName { get; set; }
    public string? Acs5Name { get; set; }
    public string? AcsProName { get; set; }
    public string? StartAcs { get; set; }
    public string? NoAcsFound { get; set; }
    public string? DownloadAcsButtonText { get; set; }
    public string? InstallingAcs { get; set; }
    public string? AcsVersions { get; set; }
    public string? InstallInfoText { get; set; }

}
/// <summary>
/// Bullet text for two products, three bullets each, with every bullet split into an Intro and a
/// Body string. A fourth bullet would need two new properties per product.
/// </summary>
public class AcsProDialog {
    public string? PlaceHolder { get; set; }
    public string? Acs5Header { get; set; }
    public string? GetAcsPro { get; set; }
    public string? AcsProHeader { get; set; }
    public string? Acs5SubHeader { get; set; }
    public string? AcsProSubHeader { get; set; }
    public string? ContinueButtonText { get; set; }
    public string? UpgradeButtonText { get; set; }
    public string? Acs5BulletPoint1Intro { get; set; }
    public string? Acs5BulletPoint1Body { get; set; }
    public string? Acs5BulletPoint2Intro { get; set; }
    public string? Acs5BulletPoint2Body { get; set; }
    public string? Acs5BulletPoint3Intro { get; set; }
    public string? Acs5BulletPoint3Body { get; set; }
    public string? AcsProBulletPoint1Intro { get; set; }
    public string? AcsProBulletPoint1Body { get; set; }
    public string? AcsProBulletPoint2Intro { get; set; }
    public string? AcsProBulletPoint2Body { get; set; }
    public string? AcsProBulletPoint3Intro { get; set; }
    public string? AcsProBulletPoint3Body { get; set; }
    /// <summary>
    /// The long agreement text and its acceptance label are two separate strings.
    /// </summary>
    public string? EulaLong { get; set; }
    public string? IAcceptEula { get; set; }
}
/// <summary>
/// Follows the same Intro and Body split with three numbered bullets, but without a product prefix
/// on the names.
/// </summary>
public class Acs5InfoPage {
    public string? AcsProPreLoaded { get; set; }
    public string? BulletPoint1Intro { get; set; }
    public string? BulletPoint1Body { get; set; }
    public string? BulletPoint2Intro { get; set; }
    public string? BulletPoint2Body { get; set; }
    public string? BulletPoint3Intro { get; set; }
    public string? BulletPoint3Body { get; set; }
    public string? UninstallAcsFromComputer { get; set; }
    public string? DownloadText { get; set; }
    public string? Version5Info { get; set; }
}

/// <summary>
/// Strings for every setup step sit flat in one class. Names here such as Manual, Active, IpAddress
/// and Reboot are independent of the same names in other sections.
/// </summary>
public class Wizard {
    public string? GetStartedHeader { get; set; }
    public string? GetStartedIntro { get; set; }
    public string? SelectThemeLight { get; set; }
    public string? SelectThemeDark { get; set; }
    public string? ThemeTaskTitle { get; set; }
    public string? NameComputer { get; set; }
    public string? ComputerName { get; set; }
    public string? ComputerNameInfo { get; set; }
    /// <summary>
    /// Input errors are one general message plus three specific ones: too long, only digits and
    /// empty. Which rule failed is decided by the code that shows them.
    /// </summary>
    public string? InputError { get; set; }
    public string? InputErrorTooLong { get; set; }
    public string? InputErrorOnlyDigits { get; set; }
    public string? InputErrorEmpty { get; set; }
    public string? RestoreComputerName { get; set; }
    public string? PowerSettings { get; set; }
    public string? ComputerNeverSleep { get; set; }
    public string? AllowComputerSleep { get; set; }
    public string? DisplayNeverOff { get; set; }
    public string? AllowDisplayOff { get; set; }
    /// <summary>
    /// The power-saving note is stored as five pieces, declared in the order Info1, InfoCheck,
    /// Info2, InfoMenu, Info3, each its own string.
    /// </summary>
    public string? PowerSavingInfo1 { get; set; }
    public string? PowerSavingInfoCheck { get; set; }
    public string? PowerSavingInfo2 { get; set; }
    public string? PowerSavingInfoMenu { get; set; }
    public string? PowerSavingInfo3 { get; set; }
    public string? DateAndTime { get; set; }
    public string? TimeMode { get; set; }
    public string? TimeZone { get; set; }
    public string? NtpServer { get; set; }
    public string? NtpInfo { get; set; }
    public string? Manual { get; set; }
    public string? Automatic { get; set; }
    public string? Date { get; set; }
    public string? Time { get; set; }
    public string? NetworkSettings { get; set; }
    public string? NetworkSetupExamples { get; set; }
    public string? NetworkSetupExamplesTooltip { get; set; }
    public string? AutomaticIpSettings { get; set; }
    public string? ManualIpSettings { get; set; }
    public string? AutomaticDnsSettings { get; set; }
    public string? ManualDnsSettings { get; set; }
    /// <summary>
    /// Network field names differ from SwitchDashBoard: this section uses SubnetMask, Dns1 and
    /// Dns2, while the dashboard uses Subnet, PrimaryDns and SecondaryDns. The same field therefore
    /// has a different property in each section.
    /// </summary>
    public string? IpAddress { get; set; }
    public string? SubnetMask { get; set; }
    public string? Gateway { get; set; }
    public string? Dns1 { get; set; }
    public string? Dns2 { get; set; }
    public string? NoNic { get; set; }
    public string? Active { get; set; }
    public string? Inactive { get; set; }
    public string? SetUpNetwork { get; set; }
    public string? RecommendStaticIP { get; set; }
    public string? DeviceOverview { get; set; }
    public string? DeviceDescription { get; set; }
    public string? InternalConnectivity { get; set; }
    public string? ConnectivityExplanation { get; set; }
    public string? IndependentSurveillanceNetwork { get; set; }
    public string? IndependentNetworkDescription { get; set; }
    /// <summary>
    /// Each of the three network layouts has a title, a description and its own legend strings. The
    /// Existing and Disabled suffixes keep the three DHCP status legends apart.
    /// </summary>
    public string? LegendDeviceNetwork { get; set; }
    public string? LegendDhcpServerStatus { get; set; }
    public string? ExistingCorporateNetwork { get; set; }
    public string? ExistingNetworkDescription { get; set; }
    public string? LegendCorporateNetwork { get; set; }
    public string? LegendExternalNetwork { get; set; }
    public string? LegendDhcpServerStatusExisting { get; set; }
    public string? CorporateNetworkEnvironment { get; set; }
    public string? CorporateNetworkDescription { get; set; }
    public string? LegendCorporateNetworkDeployment { get; set; }
    public string? LegendDhcpServerStatusDisabled { get; set; }
    public string? ApplySettings { get; set; }
    public string? ToSummary { get; set; }
    public string? SummaryHeader { get; set; }
    public string? MoreDetails { get; set; }
    public string? NoChange { get; set; }
    /// <summary>
    /// Applying settings has three separate outcome texts: success, nothing changed and failure.
    /// </summary>
    public string? AppliedSuccessfully { get; set; }
    public string? NothingChanged { get; set; }
    public string? FailedToApply { get; set; }
    public string? StartApp { get; set; }
    public string? Reboot { get; set; }
    public string? RebootMessage { get; set; }
    public string? SkipWizardHeader { get; set; }
    public string? SkipWizardMessage { get; set; }
    public string? ActionCanceled { get; set; }
}

/// <summary>
/// MismatchFound and MismatchesFound are separate singular and plural strings. Nothing in this
/// class picks between them by count, such as 1 against 3 mismatches.
/// </summary>
public class ScvControl {
    public string? ScvHeader { get; set; }
    public string? NoLogsFound { get; set; }
    public string? ValidatingInventory { get; set; }
    public string? MismatchDetected { get; set; }
    public string? MismatchFound { get; set; }
    public string? MismatchesFound { get; set; }
    public string? ValidationPassed { get; set; }
    public string? ValidationUnable { get; set; }
    public string? HardwareIntegrity { get; set; }
    public string? ViewDetailedLogs { get; set; }
    public string? ScvToolTip { get; set; }
    public string? ScvListviewToolTip { get; set; }
    public string? RescanToolTip { get; set; }
    public string? CanceledOperation { get; set; }
    public string? MismatchHeader { get; set; }
    public string? InfoText { get; set; }
    /// <summary>
    /// The Tab entries are plain labels, Component through Guide, with TabStatus declared last
    /// after HardwareAcknowledge.
    /// </summary>
    public string? TabComponent { get; set; }
    public string? TabManufacturer { get; set; }
    public string? TabModel { get; set; }
    public string? TabSerialNumber { get; set; }
    public string? TabGuide { get; set; }
    public string? HardwareAcknowledge { get; set; }
    public string? TabStatus { get; set; }
}

/// <summary>
/// FeatureString1 to FeatureString6 are six fixed numbered slots. A seventh feature line needs a
/// new property, and a missing slot reads as null.
/// </summary>
public class AcsBackupTool {
    public string? BackupTitle { get; set; }
    public string? BackupToolMenu { get; set; }
    public string? FeatureString1 { get; set; }
    public string? FeatureString2 { get; set; }
    public string? FeatureString3 { get; set; }
    public string? FeatureString4 { get; set; }
    public string? FeatureString5 { get; set; }
    public string? FeatureString6 { get; set; }

    public string? BackupDatabasesHeader { get; set; }
    public string? CopyBackupHeader { get; set; }
    public string? RestoreBackupHeader { get; set; }

    public string? StartBackup { get; set; }
    public string? CopyBackup { get; set; }
    public string? OpenManual { get; set; }

    /// <summary>
    /// One message per backup or copy condition, including three separate access texts:
    /// AccessDenied, UnauthorizedDirectoryAccess and UserDeniedBackupAccess. Each case keeps its
    /// own wording.
    /// </summary>
    public string? BackupToolNotSupported { get; set; }
    public string? ServiceNotRunning { get; set; }
    public string? BackupDirNotAccessible { get; set; }
    public string? BackupSuccess { get; set; }
    public string? BackupFailure { get; set; }
    public string? LatestBackupRemoved { get; set; }
    public string? BackupNotCopied { get; set; }
    public string? UserDeniedBackupAccess { get; set; }
    public string? StartNewBackup { get; set; }
    public string? BackupInProgress { get; set; }
    public string? OperationMayTakeTime { get; set; }
    public string? UnauthorizedDirectoryAccess { get; set; }
    public string? BackupError { get; set; }
    public string? OperationCanceled { get; set; }
    public string? UserManualNotAvailable { get; set; }
    public string? FileCopiedSuccess { get; set; }
    public string? SelectFileToCopy { get; set; }
    public string? ErrorRetrievingFiles { get; set; }
    public string? BackupFolderEmpty { get; set; }
    public string? FileDoesNotExist { get; set; }
    /// <summary>
    /// BackupFileTooLarge and DriveNotEnoughSpace are separate messages; no size or limit is held
    /// here.
    /// </summary>
    public string? BackupFileTooLarge { get; set; }
    public string? DriveNotEnoughSpace { get; set; }
    public string? FileWillBeCopiedTo { get; set; }
    /// <summary>
    /// Copy cancellation has its own set: a pause text, an in-progress text, two finished texts for
    /// the operation and for a single file, and ConfirmCancelCopyOperation as the prompt.
    /// </summary>
    public string? CopyPaused { get; set; }
    public string? CancelingCopyOperation { get; set; }
    public string? CopyOperationCanceled { get; set; }
    public string? FileCopyOperationCanceled { get; set; }
    public string? AccessDenied { get; set; }
    public string? CopyFile { get; set; }
    public string? ConfirmCancelCopyOperation { get; set; }
    public string? FolderPickerError { get; set; }
    public string? CopyBackupFileHeader { get; set; }
    public string? SelectFileToCopyLabel { get; set; }
    public string? SaveTo { get; set; }
}
