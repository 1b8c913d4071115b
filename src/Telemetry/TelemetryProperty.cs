namespace ZalroRia.Telemetry;

/// <summary>
/// Members are sent by name as property keys, so renaming a member changes the emitted key even
/// when no event constant changes.
/// </summary>
public enum TelemetryProperty
{
    // AcsLandingPageShown
    StartDateTime,
    EndDateTime,
    ElapsedTime,
    ClosedWindow,
    Message,

    // Exception types
    StackTrace,
    InnerException,

    // WarningOccurred / ErrorOccurred
    ItemCount,

    // CrashOccurred
    CrashType,

    // SwitchFirmwareCheck
    ComputerModel,

    // SwitchLogin
    LocalUsersCount,

    // UiElementActionExecuted
    UiElementSource,
    UiElementType,
    UiElementName,
    UiElementAction,
    UiElementValue,

    // SystemBackupComplete
    SystemBackupOverallResult,
    SystemBackupArchiveSize,

    // CopyBackupComplete
    CopyStatus,

    // AppVersionUpdateStatus
    AcsInstalledVersion,
    AcsLatestVersion,
    IsAcsProInstalled,
    AcsTrack,

    // ACS update events
    AcsUpdatedTo,
    AcsInstallDurationSeconds,

    // ART update events
    ArtInstalledVersion,
    ArtUpdatedTo,

    // MSI installer exit code
    InstallerExitCode,

    // Switch firmware events
    SwitchInstalledVersion,
    SwitchUpdatedTo,

    // Switch Management events
    CurrentTheme,
    ComputerNameChanged,
    PowerNeverSleep,
    PowerNeverTurnOffDisplay,
    TimeSettingMode,
    NetworkTitle,
    NetworkIsDhcpEnabled,
    NetworkIsDnsAuto,
    BuiltInMacMissing,
    NoMacFilterMatch,
    ExpectedNicName,
    FallbackBehavior,
    SwitchDetectionTimeout,
    SwitchIp,
    LocalIp,
    SubnetMask,
    CandidateIp,
    IsCorrectSubnet,
    CandidateCount,
    UsedMacFiltering,
    SelectedIp,
    IsLastKnown,
    IsSameSubnet,
    SwitchSubnetRelation,
    SwitchSelectionKind,

    // Wizard Pipe Execution Events
    PipeTaskCount,
    PipeSuccessCount,
    PipeFailureCount,
    PipeElapsedTime,
    PipeRetryAttempts,
    PipeErrorType,
    /// <summary>
    /// Only the lengths of the installer and target paths are recorded, not the paths themselves.
    /// </summary>
    InstallerPathLength,
    TargetPathLength,

    // SCV Validation Events
    ScvVersion,
    ScvValidationOutcome,
    ScvSoftMismatches,
    ScvHardMismatches,
    ScvMismatchedComponents,
    ScvErrorType,
    ScvOperation,

    // PoE MCU Management
    PoeMcuPolicy,
    PoeMcuPortsOnCount,
    PoeMcuPortCount,

    // Login-form RememberMe outcome
    RememberMe,

    // System Report Scan event properties
    SystemReportDurationSeconds,   // elapsed scan time in whole seconds
    SwitchLogsRequested,           // whether user requested switch logs
    SwitchLogsIncluded,            // whether switch logs were actually included in output

    // HTTP-trace properties
    HttpStatusCode,                // integer HTTP response status code (e.g. 404, 500)
    ApiErrorType,                  // exception type name of the thrown HTTP exception
    ApiErrorBody,                  // response body / message
}
