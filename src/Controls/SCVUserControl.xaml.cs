/*
 * Shows whether the SCV hardware check passed and lets the user re-run it or open its log. On
 * construction the control either restores the last outcome saved under the current user's
 * registry key or reads the newest SCV log. It parses that log into a UIState, saves the outcome
 * back to the registry and reports it to telemetry. A rescan checks the SCV executable's
 * integrity, runs it elevated and then re-reads the log. The registry values
 * ScvLastValidationState, ScvLastMismatchCount and ScvValidationCompleted connect the startup
 * path, the rescan path and the mismatch popup's close handler.
 */
using Telvonex.UI.Components.Controls;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Telemetry;
using ZalroRia.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CustomMessageBoxWindow = ZalroRia.Controls.CustomMessageBoxWindow;

namespace ZalroRia.Controls
{
    /// <summary>
    /// Displays the SCV hardware validation status.
    /// </summary>
    public partial class SCVUserControl : UserControl
    {
        private readonly Telemetry.ITelemetryService _telemetryService;
        private readonly IFileIntegrityService _fileIntegrity;
        /// <summary>
        /// Read once from AppInfo when the control is created; every visible string, including the
        /// mismatch sentence, comes from its ScvControl section.
        /// </summary>
        private readonly Translations translation = AppInfo.Translation;

        /// <summary>
        /// Member names are written to the registry with ToString and read back with Enum.TryParse,
        /// so renaming a member makes an old stored value unparsable, and startup then falls back
        /// to reading the log.
        /// </summary>
        private enum UIState
        {
            LastState,
            ValidationPassed,
            ValidationError,
            SoftMismatch,
            HardMismatch,
            NoLogfilesFound,
            ValidatingRescan
        }

        /// <summary>
        /// Strings are set before the argument checks, so the text is already assigned if either
        /// service is null and the constructor throws.
        /// </summary>
        public SCVUserControl(
            Telemetry.ITelemetryService telemetryService,
            IFileIntegrityService fileIntegrity)
        {
            InitializeComponent();
            InitializeStrings();

            _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
            _fileIntegrity = fileIntegrity ?? throw new ArgumentNullException(nameof(fileIntegrity));

            // Runs before the flags are read below, so a migrated legacy flag is seen on this same
            // startup as a stored ValidationPassed.
            CleanupLegacyRegistryFlags();

            // When the mismatch window closes, the handler re-reads the stored state. The UI then
            // matches whatever the registry holds at that moment.
            PopupService.HardwareMismatchControlWindowClosed += ModuleWindowClosedHandler;

            // Reads the stored flag, with false as the default, to choose between restoring the
            // saved outcome and parsing the log again.
            bool scvValidationCompleted = RegistryUtils.GetCurrentUserDword("ScvValidationCompleted", false);
            if (scvValidationCompleted)
            {
                string? lastState = RegistryUtils.GetCurrentUserString("ScvLastValidationState");
                // A missing or unparsable state name falls through to the else branch. That branch
                // clears the flag and parses the log, so a bad stored value is replaced on the
                // next parse.
                if (!string.IsNullOrEmpty(lastState) && Enum.TryParse<UIState>(lastState, out var uiState))
                {
                    // Only the mismatch states print a count, so the stored count is loaded just
                    // for them; other states leave _totalMismatchCount at zero.
                    if (uiState == UIState.SoftMismatch || uiState == UIState.HardMismatch)
                    {
                        _totalMismatchCount = RegistryUtils.GetCurrentUserInteger("ScvLastMismatchCount");
                    }
                    UpdateUIBasedOnState(uiState);
                }
                else
                {
                    RegistryUtils.SetCurrentUserDword("ScvValidationCompleted", false);
                    LoadSystemInventoryStatus();
                }
            }
            else
            {
                LoadSystemInventoryStatus();
            }
        }

        /// <summary>
        /// Migrates legacy registry flags to the new flag system and removes stale values.
        /// </summary>
        private static void CleanupLegacyRegistryFlags()
        {
            // Any legacy flag that is set is turned into a passed outcome with a count of 0. Both
            // legacy values are deleted either way, so the migration happens at most once.
            // Registry errors are logged at debug level and do not stop construction.
            try
            {
                bool hasLegacyInventoryMatch = RegistryUtils.GetCurrentUserDword("HardwareInventoryMatch");
                bool hasLegacyReviewAccepted = RegistryUtils.GetCurrentUserDword("HardwareReviewAccepted");

                if (hasLegacyInventoryMatch || hasLegacyReviewAccepted)
                {
                    RegistryUtils.SetCurrentUserString("ScvLastValidationState", "ValidationPassed");
                    RegistryUtils.SetCurrentUserDword("ScvValidationCompleted", true);
                    RegistryUtils.SetCurrentUserDword("ScvLastMismatchCount", 0);
                    Log.Info("Migrated legacy SCV registry flags to new flag system (ValidationPassed)");
                }

                // These deletes run even when neither flag was set, so stale values with a false
                // value are removed as well.
                RegistryUtils.DeleteCurrentUserValue("HardwareReviewAccepted");
                RegistryUtils.DeleteCurrentUserValue("HardwareInventoryMatch");
            }
            catch (Exception ex)
            {
                Log.Debug($"Error migrating legacy registry flags: {ex.Message}");
            }
        }

        private void InitializeStrings()
        {
            ScvHeaderText.Text = translation.ScvControl.ScvHeader;
            HardwareIntegrityText.Text = translation.ScvControl.HardwareIntegrity;
            ScvToolTipText.Text = translation.ScvControl.ScvToolTip;
            ScvListviewToolTipText.Text = translation.ScvControl.ScvListviewToolTip;
            RescanToolTipText.Text = translation.ScvControl.RescanToolTip;
            ViewScvLogsText.Text = translation.ScvControl.ViewDetailedLogs;
        }

        #region ControlWindow event handlers

        /// <summary>
        /// Mirrors the constructor's restore path but does nothing when no valid state is stored,
        /// leaving the current display as it is.
        /// </summary>
        private void ModuleWindowClosedHandler(object? sender, EventArgs e)
        {
            string? lastState = RegistryUtils.GetCurrentUserString("ScvLastValidationState");
            if (!string.IsNullOrEmpty(lastState) && Enum.TryParse<UIState>(lastState, out var uiState))
            {
                if (uiState == UIState.SoftMismatch || uiState == UIState.HardMismatch)
                {
                    _totalMismatchCount = RegistryUtils.GetCurrentUserInteger("ScvLastMismatchCount");
                }
                UpdateUIBasedOnState(uiState);
            }
        }

        #endregion

        #region UI Update and Mismatch Handling

        /// <summary>
        /// Every call first resets the buttons, progress ring and log link to a baseline. Each case
        /// then sets only what differs, so a state never keeps visibility left over from a previous
        /// one. The mismatch cases read _totalMismatchCount, so callers must set it before calling.
        /// </summary>
        private void UpdateUIBasedOnState(UIState state)
        {
            ScvListviewButton.Visibility = Visibility.Visible;
            RescanButton.Visibility = Visibility.Collapsed;
            RescanProgressRing.Visibility = Visibility.Collapsed;
            ViewScvLogs.IsEnabled = true;

            switch (state)
            {
                case UIState.ValidationPassed:
                    SetIconsVisibility(greenCheckIconVisible: true);
                    ObjectStatusText(translation.ScvControl.ValidationPassed);
                    ScvListviewButton.Visibility = Visibility.Collapsed;
                    break;
                case UIState.ValidationError:
                    SetIconsVisibility(defaultIconVisible: true);
                    ObjectStatusText(translation.ScvControl.ValidationUnable);
                    ScvListviewButton.Visibility = Visibility.Collapsed;
                    ViewScvLogs.IsEnabled = false;
                    break;
                case UIState.SoftMismatch:
                    SetIconsVisibility(yellowWarningIconVisible: true);
                    // Picks the singular suffix only for exactly one mismatch. For example, a
                    // count of 3 yields MismatchDetected + "3" + MismatchesFound, joined with no
                    // added spaces.
                    var softPlural = _totalMismatchCount == 1 ? translation.ScvControl.MismatchFound : translation.ScvControl.MismatchesFound;
                    ObjectStatusText($"{translation.ScvControl.MismatchDetected}{_totalMismatchCount}{softPlural}");
                    break;
                case UIState.HardMismatch:
                    SetIconsVisibility(redDismissIconVisible: true);
                    var hardPlural = _totalMismatchCount == 1 ? translation.ScvControl.MismatchFound : translation.ScvControl.MismatchesFound;
                    ObjectStatusText($"{translation.ScvControl.MismatchDetected}{_totalMismatchCount}{hardPlural}");
                    break;
                case UIState.NoLogfilesFound:
                    SetIconsVisibility(defaultIconVisible: true);
                    ObjectStatusText(translation.ScvControl.NoLogsFound);
                    ScvListviewButton.Visibility = Visibility.Collapsed;
                    ViewScvLogs.IsEnabled = false;
                    RescanButton.Visibility = Visibility.Visible;
                    break;
                case UIState.ValidatingRescan:
                    SetIconsVisibility(defaultIconVisible: true);
                    ObjectStatusText(translation.ScvControl.ValidatingInventory);
                    ScvListviewButton.Visibility = Visibility.Collapsed;
                    ViewScvLogs.IsEnabled = false;
                    RescanProgressRing.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Each call sets all four icons, and any flag not passed is collapsed. Callers pass a
        /// single true flag to get exactly one visible icon.
        /// </summary>
        private void SetIconsVisibility(bool defaultIconVisible = false, bool greenCheckIconVisible = false,
            bool redDismissIconVisible = false, bool yellowWarningIconVisible = false)
        {
            DefaultIcon.Visibility = defaultIconVisible ? Visibility.Visible : Visibility.Collapsed;
            GreenCheckIcon.Visibility = greenCheckIconVisible ? Visibility.Visible : Visibility.Collapsed;
            RedDismissIcon.Visibility = redDismissIconVisible ? Visibility.Visible : Visibility.Collapsed;
            YellowWarningIcon.Visibility = yellowWarningIconVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ObjectStatusText(string text)
        {
            ObjectsFoundText.Text = text;
        }

        #endregion

        #region SCV Log Parsing

        /// <summary>
        /// Takes one of three exits. An undetectable SCV version shows ValidationError, no log file
        /// shows NoLogfilesFound, and otherwise the newest log is parsed. Only the parse path
        /// writes the registry; the two early exits send telemetry and return.
        /// </summary>
        private void LoadSystemInventoryStatus()
        {
            // errorReason is only used for logging and telemetry; a null reason is sent as
            // "Unknown".
            ScvVersionConfig? scvConfig = ScvVersionManager.DetectInstalledVersion(out string? errorReason);

            if (scvConfig == null)
            {
                Log.Warn($"Unknown or unsupported SCV version. {errorReason}");
                UpdateUIBasedOnState(UIState.ValidationError);
                try
                {
                    var tr = _telemetryService.CreateTelemetryRecord(
                        TelemetryCategory.ScvValidation,
                        "ScvValidationFailed",
                        new TelemetryProperties {
                            { TelemetryProperty.ScvErrorType, "UnknownVersion" },
                            { TelemetryProperty.Message, errorReason ?? "Unknown" }
                        }
                    );
                    _telemetryService.SetTelemetryRecord(tr);
                }
                catch (Exception telemetryEx)
                {
                    Log.Debug($"Telemetry error: {telemetryEx.Message}");
                }
                return;
            }

            // The newest log is chosen using the detected version's config, and a null path means
            // none was found.
            string? matchingFilePath = ScvFileUtils.GetLatestScvLogFile(scvConfig);
            if (matchingFilePath == null)
            {
                UpdateUIBasedOnState(UIState.NoLogfilesFound);
                try
                {
                    var tr = _telemetryService.CreateTelemetryRecord(
                        TelemetryCategory.ScvValidation,
                        "ScvLogFileNotFound",
                        new TelemetryProperties {
                            { TelemetryProperty.ScvVersion, scvConfig.Version }
                        }
                    );
                    _telemetryService.SetTelemetryRecord(tr);
                }
                catch (Exception telemetryEx)
                {
                    Log.Debug($"Telemetry error: {telemetryEx.Message}");
                }
                return;
            }

            try
            {
                // The whole file is read as one string and passed to the parser. IOException is
                // caught separately so file-access failures show a file-specific message, and
                // anything else, including parser errors, goes to the general handler.
                string fileContent = File.ReadAllText(matchingFilePath);
                ParseLogContent(fileContent, scvConfig);
            }
            catch (IOException ioEx)
            {
                Log.Error($"Unable to access SCV log file: {ioEx.Message}");
                UpdateUIBasedOnState(UIState.ValidationError);
                UIManager.MessageBox($"Unable to access the file {ioEx.Message}", "Error", MessageBoxButton.OK,
                    CustomMessageBoxWindow.MessageBoxIcon.Error);
                _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.ScvValidation, "ScvParsingError", ioEx);
            }
            catch (Exception ex)
            {
                Log.Error($"Unexpected error loading SCV status: {ex.Message}");
                UpdateUIBasedOnState(UIState.ValidationError);
                UIManager.MessageBox($"An unexpected error occurred: {ex.Message}", "Error", MessageBoxButton.OK,
                    CustomMessageBoxWindow.MessageBoxIcon.Error);
                _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.ScvValidation, "ScvParsingError", ex);
            }
        }

        /// <summary>
        /// Derives the outcome from the mismatch counts and the config's match marker. It then
        /// stores the outcome so later startups and the popup close handler can restore it without
        /// reading the log again. Telemetry failures are swallowed, so the UI update at the end
        /// always runs once the counts are parsed.
        /// </summary>
        private void ParseLogContent(string logContent, ScvVersionConfig config)
        {
            (int mismatchCount, int softMismatches, int hardMismatches) = ScvLogParser.CountMismatches(logContent, config);
            _totalMismatchCount = mismatchCount;

            string validationOutcome;
            UIState uiState;

            // A zero count alone is not a pass. The log must also contain the config's
            // MatchIdentifier, otherwise the outcome is treated as having no usable log data.
            if (mismatchCount == 0 && logContent.Contains(config.MatchIdentifier))
            {
                validationOutcome = "Match";
                uiState = UIState.ValidationPassed;
            }
            else if (mismatchCount == 0)
            {
                // Shows the same NoLogfilesFound screen as a missing file, which also makes the
                // Rescan button visible.
                validationOutcome = "NoLogData";
                uiState = UIState.NoLogfilesFound;
            }
            else
            {
                validationOutcome = "Mismatch";
                // One hard mismatch is enough to show the red state. For example, soft 4 and hard
                // 1 gives HardMismatch with a total count of 5.
                uiState = hardMismatches > 0 ? UIState.HardMismatch : UIState.SoftMismatch;
            }

            // Written before telemetry and the UI update, so the stored state is saved even if
            // telemetry throws.
            RegistryUtils.SetCurrentUserString("ScvLastValidationState", uiState.ToString());
            RegistryUtils.SetCurrentUserDword("ScvLastMismatchCount", mismatchCount);
            RegistryUtils.SetCurrentUserDword("ScvValidationCompleted", true);

            try
            {
                var tp = new TelemetryProperties {
                    { TelemetryProperty.ScvVersion, config.Version },
                    { TelemetryProperty.ScvValidationOutcome, validationOutcome },
                    { TelemetryProperty.ScvSoftMismatches, softMismatches.ToString() },
                    { TelemetryProperty.ScvHardMismatches, hardMismatches.ToString() }
                };

                // Component names are only extracted when there are mismatches, and the result is
                // added to the telemetry properties as one more entry.
                if (mismatchCount > 0)
                {
                    var mismatches = ScvLogParser.ExtractMismatches(logContent, config);
                    if (mismatches != null && mismatches.Count > 0)
                    {
                        // Keeps the first word of each component, drops empty ones, removes
                        // duplicates and sorts them. For example, "Memory A", "Disk B" and "Memory
                        // C" become "Disk, Memory".
                        var componentTypes = mismatches
                            .Select(m => ExtractComponentType(m.Component))
                            .Where(c => !string.IsNullOrEmpty(c))
                            .Distinct()
                            .OrderBy(c => c);
                        tp[TelemetryProperty.ScvMismatchedComponents] = string.Join(", ", componentTypes);
                    }
                }

                var tr = _telemetryService.CreateTelemetryRecord(
                    TelemetryCategory.ScvValidation,
                    "ScvValidationCompleted",
                    tp
                );
                _telemetryService.SetTelemetryRecord(tr);
            }
            catch (Exception telemetryEx)
            {
                Log.Debug($"Telemetry error: {telemetryEx.Message}");
            }

            UpdateUIBasedOnState(uiState);
        }

        /// <summary>
        /// Returns the first space-separated word. For example, "  Disk  Drive 2" gives "Disk";
        /// null, empty or whitespace-only input gives an empty string, which the caller filters
        /// out.
        /// </summary>
        private static string ExtractComponentType(string component)
        {
            if (string.IsNullOrWhiteSpace(component))
                return string.Empty;

            var tokens = component.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return tokens.Length > 0 ? tokens[0] : component;
        }

        #endregion

        #region Button Click Handlers

        /// <summary>
        /// The flow is: clear the version cache, check that the executable exists, detect the
        /// version, verify integrity, then run the tool elevated. Every exit, including early
        /// returns, goes through finally. That block reloads the status from the log and sends one
        /// telemetry event based on rescanSuccess and errorType.
        /// </summary>
        private async void RescanButton_Click(object sender, RoutedEventArgs e)
        {
            // The handler runs on the UI thread, and the check and set happen before the first
            // await, so a second click during a rescan returns here.
            if (_isRescanning) return;

            _isRescanning = true;
            var stopwatch = Stopwatch.StartNew();
            bool rescanSuccess = false;
            string? errorType = null;
            Exception? rescanException = null;

            try
            {
                // Clearing the cache makes the path lookup and version detection below run again
                // instead of returning earlier results.
                ScvVersionManager.ClearCache();
                var scvExePath = ScvVersionManager.GetScvExePath();

                // A missing executable returns straight into finally. The status is still
                // reloaded, and a failure record with no exception is sent.
                if (!File.Exists(scvExePath))
                {
                    errorType = "ScvExeNotFound";
                    UIManager.MessageBox($"The file {scvExePath} is missing. Please make sure the software is installed correctly.",
                        "Error", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                    return;
                }

                var scvConfig = ScvVersionManager.DetectInstalledVersion(out string? errorReason);
                if (scvConfig == null)
                {
                    errorType = "UnknownScvVersion";
                    Log.Warn($"Unknown SCV version detected. {errorReason}");
                    UIManager.MessageBox($"Unknown SCV version detected.\n{errorReason}",
                        "Error", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                    return;
                }

                Log.Info($"Starting SCV rescan with version {scvConfig.Version}");

                // The size and hash are always checked; the signature check is skipped for a file
                // that is not digitally signed.
                bool integrityOk = await _fileIntegrity.ValidateFileIntegrity(
                    scvExePath,
                    scvConfig.ExpectedFileSize,
                    scvConfig.ExpectedSha512Hash,
                    skipCertificateValidation: !scvConfig.IsDigitallySigned
                );

                // An integrity failure shows no message box. It only logs and relies on finally to
                // reload the status and report FileIntegrityCheckFailed.
                if (!integrityOk)
                {
                    errorType = "FileIntegrityCheckFailed";
                    Log.Error($"SCV file integrity validation failed");
                    return;
                }

                // The process is started and waited on in a background thread so the UI stays
                // responsive. Exceptions not caught inside the lambda come back through the await
                // to the outer catch blocks.
                await Task.Run(() =>
                {
                    using var process = new Process();
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.FileName = scvExePath;
                    process.StartInfo.Arguments = scvConfig.CommandArguments;
                    // The runas verb requires UseShellExecute set to true and asks for elevation.
                    // Refusing the prompt makes Start throw Win32Exception, which the inner catch
                    // handles.
                    process.StartInfo.Verb = "runas";

                    try
                    {
                        process.Start();
                        // Start and WaitForExit run on the worker thread, so the progress state is
                        // marshalled to the UI thread with Dispatcher.Invoke. It is only shown
                        // after Start returns, so a refused elevation never shows the ring.
                        Dispatcher.Invoke(() => UpdateUIBasedOnState(UIState.ValidatingRescan));
                        process.WaitForExit();
                        // A non-zero exit code is thrown as IOException. The inner catch only
                        // handles Win32Exception, so this reaches the outer IOException handler
                        // and leaves rescanSuccess false.
                        if (process.ExitCode != 0)
                        {
                            throw new IOException($"The process was terminated unexpectedly: {scvExePath}");
                        }
                        rescanSuccess = true;
                    }
                    catch (System.ComponentModel.Win32Exception win32Ex)
                    {
                        // Every Win32Exception raised in this block is labelled UserCancelledUAC.
                        // The lambda then finishes normally, so the outer catch blocks are
                        // skipped.
                        errorType = "UserCancelledUAC";
                        rescanException = win32Ex;
                        _ = UIManager.MessageBox($"{translation.ScvControl.CanceledOperation}", "",
                            MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Information);
                    }
                });
            }
            catch (IOException ioEx)
            {
                errorType = "IOException";
                rescanException = ioEx;
                Log.Error($"IO error during SCV rescan: {ioEx.Message}");
                UIManager.MessageBox($"{ioEx.Message}", "Error", MessageBoxButton.OK,
                    CustomMessageBoxWindow.MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                errorType = "UnexpectedException";
                rescanException = ex;
                Log.Error($"Unexpected error during SCV rescan: {ex.Message}");
                UIManager.MessageBox($"An error occurred: {ex.Message}", "Error", MessageBoxButton.OK,
                    CustomMessageBoxWindow.MessageBoxIcon.Error);
            }
            finally
            {
                // The elapsed time covers the whole handler, from the click to this point, not
                // just the process run.
                stopwatch.Stop();
                // Clearing the flag before LoadSystemInventoryStatus makes it re-parse the log. A
                // successful parse then sets the flag again with the new outcome.
                RegistryUtils.SetCurrentUserDword("ScvValidationCompleted", false);
                // Runs for success, failure and early return alike. Its UI update replaces the
                // ValidatingRescan display.
                LoadSystemInventoryStatus();
                _isRescanning = false;

                try
                {
                    // The version is detected again because scvConfig is scoped to the try block.
                    // When detection fails, the version property is just left out.
                    var currentConfig = ScvVersionManager.DetectInstalledVersion();
                    var tp = new TelemetryProperties {
                        { TelemetryProperty.ScvOperation, "Rescan" },
                        { TelemetryProperty.ElapsedTime, stopwatch.Elapsed.ToString("c") }
                    };

                    if (currentConfig != null) tp[TelemetryProperty.ScvVersion] = currentConfig.Version;

                    // A success records a completion event. A failure with a captured exception is
                    // sent as exception telemetry, without the property set built above, and one
                    // without an exception is sent as a record that includes ScvErrorType.
                    if (rescanSuccess)
                    {
                        var tr = _telemetryService.CreateTelemetryRecord(
                            TelemetryCategory.ScvValidation,
                            "ScvRescanCompleted",
                            tp
                        );
                        _telemetryService.SetTelemetryRecord(tr);
                    }
                    else if (errorType != null)
                    {
                        tp[TelemetryProperty.ScvErrorType] = errorType;
                        if (rescanException != null)
                        {
                            _telemetryService.SetCatchExceptionTelemetry(
                                TelemetryCategory.ScvValidation,
                                "ScvRescanFailed",
                                rescanException
                            );
                        }
                        else
                        {
                            var tr = _telemetryService.CreateTelemetryRecord(
                                TelemetryCategory.ScvValidation,
                                "ScvRescanFailed",
                                tp
                            );
                            _telemetryService.SetTelemetryRecord(tr);
                        }
                    }
                }
                catch (Exception telemetryEx)
                {
                    Log.Debug($"Telemetry error: {telemetryEx.Message}");
                }
            }
        }

        /// <summary>
        /// Re-detects the config and opens the newest log with the shell's default handler for its
        /// file type. When no file is found, an information box is shown instead of an error.
        /// </summary>
        private void ViewScvLogs_Click(object sender, RoutedEventArgs e)
        {
            var scvConfig = ScvVersionManager.DetectInstalledVersion();
            string? matchingFilePath = ScvFileUtils.GetLatestScvLogFile(scvConfig);
            if (matchingFilePath != null)
            {
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = matchingFilePath, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Log.Error($"Error opening SCV log file: {ex.Message}");
                    UIManager.MessageBox($"Error opening log file: {ex.Message}", "Error", MessageBoxButton.OK,
                        CustomMessageBoxWindow.MessageBoxIcon.Error);
                }
            }
            else
            {
                UIManager.MessageBox("No log files found in the specified folder.", "Information", MessageBoxButton.OK,
                    CustomMessageBoxWindow.MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Opens the mismatch popup. Closing it raises the event subscribed in the constructor,
        /// which refreshes this control from the registry.
        /// </summary>
        private void ScvListviewButton_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(PopupService.ShowHardwareMismatchControl);
        }

        #endregion

        /// <summary>
        /// Set by ParseLogContent or restored from ScvLastMismatchCount, and read only when
        /// building the mismatch text.
        /// </summary>
        private int _totalMismatchCount;
        /// <summary>
        /// Set and cleared on the UI thread by RescanButton_Click, and cleared in finally so a
        /// failed rescan does not block later clicks.
        /// </summary>
        private bool _isRescanning;
    }
}
