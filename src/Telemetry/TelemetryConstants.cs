/*
 * Defines the exact event names that telemetry emits, as public const strings grouped by area:
 * scans and startup errors, ACS install and launch, ART updates, wizard outcomes, switch firmware,
 * management and login, wizard pipe runs, SCV validation and PoE MCU pages. All but two values
 * repeat their identifier verbatim. Because they are const, C# copies each value into every
 * compiled caller. A changed value therefore reaches a caller only once that caller is rebuilt,
 * and any report keyed on the old name stops matching.
 */
namespace ZalroRia.Telemetry;

/// <summary>
/// Defines the canonical event type names emitted by the application telemetry pipeline.
/// </summary>
public static class TelemetryConstants
{
    // System Report Scan lifecycle
    public const string SystemReportStarted = "SystemReportStarted";
    /// <summary>
    /// Completion, timeout and failure each have their own name, so a timeout can be told apart
    /// from a failure by name alone.
    /// </summary>
    public const string SystemReportCompleted = "SystemReportCompleted";
    public const string SystemReportTimedOut = "SystemReportTimedOut";
    public const string SystemReportFailed = "SystemReportFailed";
    /// <summary>
    /// These names, down to RenderThreadFailure, sit under the system report heading but carry no
    /// SystemReport prefix.
    /// </summary>
    public const string TelemetryDisabled = "TelemetryDisabled";
    public const string AppExit = "AppExit";
    /// <summary>
    /// The emitted value contains a space and so differs from the identifier; anything matching
    /// this event by name must use the spaced form.
    /// </summary>
    public const string UnhandledException = "Unhandled Exception";
    public const string UnexpectedStartupError = "UnexpectedStartupError";
    public const string SwitchMonitorStartError = "SwitchMonitorStartError";
    public const string UnobservedTaskException = "UnobservedTaskException";
    /// <summary>
    /// Base64 and JSON problems with a command-line argument have separate names, so the failing
    /// decode step shows in the event itself.
    /// </summary>
    public const string InvalidBase64CommandLineArgument = "InvalidBase64CommandLineArgument";
    public const string InvalidJsonCommandLineArgument = "InvalidJsonCommandLineArgument";
    public const string NullTaskArgsAfterDeserialization = "NullTaskArgsAfterDeserialization";
    public const string DwmCompositionDisabled = "DwmCompositionDisabled";
    public const string RenderThreadFailure = "RenderThreadFailure";

    // ACS lifecycle and install events
    public const string AcsApiUnavailable = "AcsApiUnavailable";
    public const string AcsTrackSelected = "AcsTrackSelected";
    public const string AcsLandingPageShown = "AcsLandingPageShown";
    public const string AcsUpdateAvailable = "AcsUpdateAvailable";
    public const string AcsAlreadyUpToDate = "AcsAlreadyUpToDate";
    public const string AcsNotInstalled = "AcsNotInstalled";
    public const string AcsDownloadedSuccessfully = "AcsDownloadedSuccessfully";
    public const string AcsInstalledSuccessfully = "AcsInstalledSuccessfully";
    /// <summary>
    /// Timeout and cancellation of an ACS download are separate events.
    /// </summary>
    public const string AcsDownloadTimeout = "AcsDownloadTimeout";
    public const string AcsDownloadCanceled = "AcsDownloadCanceled";
    /// <summary>
    /// The value spells IO in capitals while the identifier uses Io, so searches for this event
    /// must use the capitalised form.
    /// </summary>
    public const string AcsIoException = "AcsIOException";
    public const string AcsInvalidInstallerMetadata = "AcsInvalidInstallerMetadata";
    /// <summary>
    /// Integrity failures have three names: the downloaded file, the MSI extracted from the zip,
    /// and the client installer. A zip with no MSI in it is reported under its own name.
    /// </summary>
    public const string AcsDownloadedFileIntegrityFailed = "AcsDownloadedFileIntegrityFailed";
    public const string AcsNoMsiInZip = "AcsNoMsiInZip";
    public const string AcsExtractedMsiIntegrityFailed = "AcsExtractedMsiIntegrityFailed";
    public const string AcsClientInstallerExtractionFailed = "AcsClientInstallerExtractionFailed";
    public const string AcsClientInstallerIntegrityFailed = "AcsClientInstallerIntegrityFailed";
    /// <summary>
    /// This name is spelled Cancelled with two l's, unlike the Canceled names elsewhere, so
    /// searches by name need both spellings.
    /// </summary>
    public const string AcsInstallationUacCancelled = "AcsInstallationUacCancelled";
    public const string AcsInstallationRestartRequired = "AcsInstallationRestartRequired";
    public const string AcsStartedSuccessfully = "AcsStartedSuccessfully";
    public const string AcsPathNotFoundInRegistry = "AcsPathNotFoundInRegistry";
    public const string AcsLaunchFailed = "AcsLaunchFailed";
    /// <summary>
    /// InstallerNotFound and CleanupInstallationArtifactsFailed sit in the ACS group without the
    /// Acs prefix, so filtering on that prefix misses them.
    /// </summary>
    public const string InstallerNotFound = "InstallerNotFound";
    public const string AcsInstallationFailed = "AcsInstallationFailed";
    public const string CleanupInstallationArtifactsFailed = "CleanupInstallationArtifactsFailed";

    // ART update detection and install
    public const string ArtUpdateAvailable = "ArtUpdateAvailable";
    /// <summary>
    /// ART has one download failure name rather than the separate timeout and cancel names used for
    /// ACS.
    /// </summary>
    public const string ArtApiUnavailable = "ArtApiUnavailable";
    public const string ArtDownloadedSuccessfully = "ArtDownloadedSuccessfully";
    public const string ArtDownloadFailed = "ArtDownloadFailed";
    public const string ArtValidationFailed = "ArtValidationFailed";
    public const string ArtInstalledSuccessfully = "ArtInstalledSuccessfully";
    public const string ArtInstallFailed = "ArtInstallFailed";
    public const string ArtInstallCanceled = "ArtInstallCanceled";

    // Wizard / App lifecycle
    public const string WizardFinished = "WizardFinished";
    public const string WizardCanceled = "WizardCanceled";
    /// <summary>
    /// ErrorOccurred, WarningOccurred and CrashOccurred are generic names, distinct from the
    /// area-specific failure names.
    /// </summary>
    public const string ErrorOccurred = "ErrorOccurred";
    public const string WarningOccurred = "WarningOccurred";
    public const string CrashOccurred = "CrashOccurred";
    /// <summary>
    /// The backup names have no success or failure suffix, so the outcome is not part of the name.
    /// </summary>
    public const string SystemBackup = "SystemBackup";
    public const string CopyBackup = "CopyBackup";

    // Switch firmware update events
    public const string InstalledSwitchFirmware = "InstalledSwitchFirmware";
    public const string SwitchFirmwareDownloadFailed = "SwitchFirmwareDownloadFailed";
    public const string SwitchFirmwareInstallFailed = "SwitchFirmwareInstallFailed";
    public const string SwitchFirmwareDownloadSuccess = "SwitchFirmwareDownloadSuccess";
    public const string SwitchFirmwareInstallSuccess = "SwitchFirmwareInstallSuccess";
    public const string SwitchFirmwareRebootFailed = "SwitchFirmwareRebootFailed";
    public const string CleanupSwitchFilesFailed = "CleanupSwitchFilesFailed";

    // Switch Management events
    public const string WebInterfaceError = "WebInterfaceError";
    /// <summary>
    /// Only some switch management names carry the Switch prefix; InternalNicNotFoundByName,
    /// DetectionTimeout and WrongSubnetDetected do not.
    /// </summary>
    public const string MacFilterFailed = "MacFilterFailed";
    public const string SwitchPickSelected = "SwitchPickSelected";
    public const string InternalNicNotFoundByName = "InternalNicNotFoundByName";
    public const string DetectionTimeout = "DetectionTimeout";
    public const string WrongSubnetDetected = "WrongSubnetDetected";
    public const string SwitchIpConfirmed = "SwitchIpConfirmed";

    // Switch Authentication events
    public const string LoginSuccess = "LoginSuccess";
    public const string LoginFailure = "LoginFailure";
    /// <summary>
    /// A locked login is kept apart from a failed one. Logout has one user-side name and separate
    /// server-side success and failure names.
    /// </summary>
    public const string LoginLocked = "LoginLocked";
    public const string UserLogout = "UserLogout";
    public const string ServerLogoutSuccess = "ServerLogoutSuccess";
    public const string ServerLogoutFailed = "ServerLogoutFailed";
    public const string SafeRefresh = "SafeRefresh";

    // Wizard Pipe Execution Events
    public const string WizardPipeTasksCompleted = "WizardPipeTasksCompleted";
    /// <summary>
    /// Connection, authentication, timeout and UAC decline each have their own name, alongside the
    /// general WizardPipeError.
    /// </summary>
    public const string WizardPipeConnectionFailed = "WizardPipeConnectionFailed";
    public const string WizardPipeAuthenticationFailed = "WizardPipeAuthenticationFailed";
    public const string WizardPipeTimeout = "WizardPipeTimeout";
    public const string WizardPipeUacDeclined = "WizardPipeUacDeclined";
    public const string WizardPipeError = "WizardPipeError";

    // SCV Validation Events
    public const string ScvValidationCompleted = "ScvValidationCompleted";
    public const string ScvValidationFailed = "ScvValidationFailed";
    public const string ScvParsingError = "ScvParsingError";
    public const string ScvLogFileNotFound = "ScvLogFileNotFound";
    /// <summary>
    /// Rescan outcomes use names separate from the first validation, so the two can be counted
    /// apart.
    /// </summary>
    public const string ScvRescanCompleted = "ScvRescanCompleted";
    public const string ScvRescanFailed = "ScvRescanFailed";

    // Operational Report Viewer / PoE MCU Management
    public const string PoeMcuPageOpened = "PoeMcuPageOpened";
    public const string PoeMcuPowerPolicyChanged = "PoeMcuPowerPolicyChanged";
    public const string PoeMcuAllPortsError = "PoeMcuAllPortsError";
    public const string PoeMcuDriverNotFound = "PoeMcuDriverNotFound";
}
