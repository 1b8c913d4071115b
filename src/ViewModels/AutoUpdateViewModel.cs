/*
 * Drives an update dialog. It checks the update service for a newer release, and on UpdateCommand
 * it downloads the installer into the user's Downloads folder, checks its length and SHA-512 hash,
 * runs the MSI install and records telemetry at each step. Every state change goes through the
 * CurrentState setter, which recomputes the bound visibility and enabled flags in UpdateUIState
 * and raises change notifications for them. Failure paths set StatusMessage before switching to
 * Failed, because that state leaves the message alone. The opt-out preference is stored, inverted,
 * as a current-user registry DWORD.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Telemetry;
using ZalroRia.Utils;
using ZalroRia.Utils.UpdateServices;

namespace ZalroRia.ViewModels;

public class AutoUpdateViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The installer is saved under the user profile's Downloads subfolder;
    /// GetDownloadDestinationPath appends the release file name to this path.
    /// </summary>
    private readonly string _downloadFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads";
    private readonly Translations translation = AppInfo.Translation;
    /// <summary>
    /// Set by both check methods; once true, CheckForUpdatesAsync returns false without querying
    /// unless forceCheck is passed.
    /// </summary>
    private bool _updateChecked;
    private readonly IUpdateService _updateService;
    private readonly IFileDownloadService _fileDownloader;
    private readonly IMsiInstallService _msiInstaller;
    private readonly IFileIntegrityService _fileValidator;
    private readonly ITelemetryService _telemetryService;
    /// <summary>
    /// Changed only through SetState and CurrentState, so the UI flags are recomputed on every
    /// transition.
    /// </summary>
    private UpdateState _currentState;
    private double _downloadProgress;
    private bool _alwaysCheckForUpdates;

    public string StatusMessage { get; private set; }

    public string DotNetMessage { get; private set; }

    /// <summary>
    /// Holds the text "Visible" or "Collapsed", like ProgressBarVisibility, rather than a
    /// Visibility value.
    /// </summary>
    public string DotNetMessageVisibility { get; private set; }

    public bool IsCheckboxVisible { get; private set; }

    public string ProgressBarVisibility { get; private set; }

    public bool IsProgressIndicatorVisible { get; private set; }

    public bool IsUpdateButtonVisible { get; private set; }

    public bool IsCancelButtonVisible { get; private set; }

    public bool IsCloseButtonVisible { get; private set; }

    public bool IsUpdateButtonEnabled { get; private set; }

    public bool IsCancelButtonEnabled { get; private set; }

    public string UpdateButtonText { get; private set; }

    public string CancelButtonText { get; private set; }

    public string CloseButtonText { get; private set; }

    public string CheckForUpdateText { get; private set; }

    public string AutoUpdateUpdateTitle { get; private set; }

    /// <summary>
    /// The setter has no equality check, so assigning the current state again still re-runs
    /// UpdateUIState and re-raises all the flag notifications.
    /// </summary>
    public UpdateState CurrentState
    {
        get => _currentState;
        private set
        {
            _currentState = value;
            OnPropertyChanged(nameof(CurrentState));
            UpdateUIState();
        }
    }

    public double DownloadProgress
    {
        get => _downloadProgress;
        // Called from the Progress<double> callback in UpdateAsync; every report raises
        // PropertyChanged, even when the value has not changed.
        set
        {
            _downloadProgress = value;
            OnPropertyChanged(nameof(DownloadProgress));
        }
    }

    public bool AlwaysCheckForUpdates
    {
        get => _alwaysCheckForUpdates;
        set
        {
            // Registry writes happen only on a real change. In the constructor the field starts
            // false: a stored opt-out of false gives true, which differs and is written back,
            // while an opt-out of true gives false, which matches and writes nothing and raises no
            // notification.
            if (_alwaysCheckForUpdates != value)
            {
                _alwaysCheckForUpdates = value;
                OnPropertyChanged(nameof(AlwaysCheckForUpdates));

                // Save or reset the flag in the registry
                RegistryUtils.SetCurrentUserDword("OptOutAutoUpdate", !_alwaysCheckForUpdates);
            }
        }
    }

    public ICommand UpdateCommand { get; }
    public ICommand CloseCommand { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Each service is required, and a null argument throws before any registry or UI work happens.
    /// </summary>
    public AutoUpdateViewModel(
        IUpdateService updateService,
        IFileDownloadService fileDownloader,
        IMsiInstallService msiInstaller,
        IFileIntegrityService fileValidator,
        ITelemetryService telemetryService)
    {
        _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
        _fileDownloader = fileDownloader ?? throw new ArgumentNullException(nameof(fileDownloader));
        _msiInstaller = msiInstaller ?? throw new ArgumentNullException(nameof(msiInstaller));
        _fileValidator = fileValidator ?? throw new ArgumentNullException(nameof(fileValidator));
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));


        AlwaysCheckForUpdates = !RegistryUtils.GetCurrentUserDword("OptOutAutoUpdate");

        UpdateCommand = new AsyncRelayCommand(UpdateAsync);
        CloseCommand = new RelayCommand(() => Close());
        // Runs UpdateUIState once, which sets the Initial status text and the .NET notice before
        // any caller touches the view model.
        SetState(UpdateState.Initial);

        // None of these five texts raises PropertyChanged, and they are assigned only here.
        AutoUpdateUpdateTitle = translation.UpdateControls.UpdateAvailable;
        UpdateButtonText = translation.UpdateControls.Update;
        CancelButtonText = translation.Common.Cancel;
        CloseButtonText = translation.Common.Close;
        CheckForUpdateText = translation.AutoUpdate.CheckAutomatically;
    }

    /// <summary>
    /// The flag is set before the await, so a second call made while the first is still running
    /// also skips. For example, if the first call finds an update, later calls without forceCheck
    /// return false even though the update still exists.
    /// </summary>
    public async Task<bool> CheckForUpdatesAsync(bool forceCheck = false)
    {
        if (!forceCheck && _updateChecked)
        {
            // Skip check if already done
            return false;
        }

        // From now, we will not check again.
        _updateChecked = true;
        bool updateAvailable = await _updateService.IsUpdateAvailableAsync();

        if (updateAvailable)
        {
            OnUpdateAvailable();
        }

        return updateAvailable;
    }

    /// <summary>
    /// Always queries the service and ignores the earlier flag, but sets the flag so that a later
    /// CheckForUpdatesAsync() without force returns false.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateResultAsync()
    {
        _updateChecked = true;

        UpdateCheckResult result = await _updateService.CheckForUpdatesAsync();
        if (result == UpdateCheckResult.Available)
        {
            OnUpdateAvailable();
        }
        return result;
    }

    /// <summary>
    /// A dialog left in Failed or Success goes back to Initial with zero progress, so a newly found
    /// update can be tried again. Downloading, Validating and Installing are not interrupted.
    /// </summary>
    private void OnUpdateAvailable()
    {
        if (CurrentState == UpdateState.Failed || CurrentState == UpdateState.Success)
        {
            DownloadProgress = 0;
            SetState(UpdateState.Initial);
        }

        Version? oldVersion = AppInfo.CurrentVersion;
        VersionInfo? newVersionInfo = _updateService.GetLatestVersion();
        // Missing versions are reported as "unknown" instead of throwing.
        TrackEvent("ArtUpdateAvailable",
            new TelemetryProperties{{TelemetryProperty.ArtInstalledVersion, oldVersion?.ToString() ?? "unknown"},
            { TelemetryProperty.ArtUpdatedTo, newVersionInfo?.VersionNumber?.ToString() ?? "unknown" }});
    }

    private async Task UpdateAsync()
    {
        // Starts empty so that the finally block's TryDeleteFile returns at once if a failure
        // happens before the path is known.
        string destinationPath = string.Empty;
        // Started before the state change and the path lookup, so the reported download time
        // includes them.
        Stopwatch downloadStopwatch = Stopwatch.StartNew();
        try
        {
            SetState(UpdateState.Downloading);

            VersionInfo? latestVersion = _updateService.GetLatestVersion();
            // A null latest version, or a file name with no name part, gives an empty path and
            // ends in Failed before any download starts.
            destinationPath = latestVersion != null ? GetDownloadDestinationPath(latestVersion) : string.Empty;
            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                StatusMessage = $"{translation.UpdateControls.UpdateFailed}: Invalid download path.";
                SetState(UpdateState.Failed);
                return;
            }

            // Best effort cleanup in case we still points to an old file
            TryDeleteFile(destinationPath);

            // Progress<T> captures the SynchronizationContext of the thread that creates it, so
            // when this runs on the UI thread, each report updates DownloadProgress there.
            Progress<double> progress = new(percent => DownloadProgress = percent);
            // Passing CancellationToken.None means nothing here can cancel the download;
            // OperationCanceledException can still come from the services and is caught below.
            await _fileDownloader.DownloadFileAsync(
                latestVersion!.DownloadUrl,
                destinationPath,
                progress,
                CancellationToken.None);
            downloadStopwatch.Stop();
            TrackEvent("ArtDownloadedSuccessfully",
               new TelemetryProperties{{TelemetryProperty.Message, $"Downloaded ART version: {latestVersion.VersionNumber}" },
               {TelemetryProperty.ElapsedTime, downloadStopwatch.Elapsed.ToString("c") }});

            // Check file integrity    
            SetState(UpdateState.Validating);
            // Checks the file against the length and SHA-512 hash from the release metadata. A
            // mismatch fails the update, and the finally block then deletes the file.
            bool isValid = await _fileValidator.ValidateFileIntegrity(
                destinationPath,
                latestVersion.Length,
                latestVersion.Sha512);
            if (!isValid)
            {
                TrackEvent("ArtValidationFailed",
               new TelemetryProperties{{ TelemetryProperty.Message, $"Integrity check failed for ART version: {latestVersion.VersionNumber}" }});
                StatusMessage = translation.UpdateControls.CheckIntegrityFailed;
                SetState(UpdateState.Failed);
                return;
            }

            // Install us.
            SetState(UpdateState.Installing);
            // Read before installing, so the telemetry records the version that was running when
            // the install started.
            Version? installedVersion = AppInfo.CurrentVersion;
            // PrepareForInstallAsync is passed as a delegate rather than called here, so the
            // installer service decides when it runs.
            Stopwatch installStopwatch = Stopwatch.StartNew();
            (bool success, int exitCode) = await _msiInstaller.InstallAsync(
                destinationPath,
                "AL=yes",
                true,
                false,
                () => _updateService.PrepareForInstallAsync());
            installStopwatch.Stop();
            // A failed install reports the installer exit code together with the old and new
            // versions.
            if (!success)
            {
                TrackEvent("ArtInstallFailed",
                new TelemetryProperties{{TelemetryProperty.ArtInstalledVersion, installedVersion?.ToString() ?? "unknown"},
                    { TelemetryProperty.ArtUpdatedTo, latestVersion.VersionNumber.ToString()}, { TelemetryProperty.InstallerExitCode, exitCode.ToString()}});
                StatusMessage = translation.UpdateControls.UpdateFailed;
                SetState(UpdateState.Failed);
                return;
            }
            TrackEvent("ArtInstalledSuccessfully",
                new TelemetryProperties{{TelemetryProperty.ArtInstalledVersion, installedVersion?.ToString() ?? "unknown"},
                { TelemetryProperty.ArtUpdatedTo, latestVersion.VersionNumber.ToString()}, {TelemetryProperty.ElapsedTime, installStopwatch.Elapsed.ToString("c")  }});
            SetState(UpdateState.Success);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Catch order matters: the specific types must come before Exception. Every branch
            // logs the exception, sets the message and ends in Failed.
            _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.AutoUpdateUserControl, "ArtInstallFailed", ex);
            StatusMessage = $"{translation.UpdateControls.UpdateFailed}: Access denied. Please accept the UAC prompt to proceed.";
            SetState(UpdateState.Failed);
        }
        catch (OperationCanceledException ex)
        {
            // Also catches TaskCanceledException, which derives from OperationCanceledException.
            // The message is the plain canceled text without the failure prefix.
            _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.AutoUpdateUserControl, "ArtInstallCanceled", ex);
            StatusMessage = $"{translation.Wizard.ActionCanceled}";
            SetState(UpdateState.Failed);
        }
        catch (FileNotFoundException ex)
        {
            _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.AutoUpdateUserControl, "ArtDownloadFailed", ex);
            StatusMessage = $"{translation.UpdateControls.UpdateFailed}: {ex.Message}";
            SetState(UpdateState.Failed);
        }
        catch (InvalidOperationException ex)
        {
            _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.AutoUpdateUserControl, "ArtInstallFailed", ex);
            StatusMessage = $"{translation.UpdateControls.UpdateFailed}: {ex.Message}";
            SetState(UpdateState.Failed);
        }
        catch (Exception ex)
        {
            _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.AutoUpdateUserControl, "ArtInstallFailed", ex);
            StatusMessage = $"{translation.UpdateControls.UpdateFailed}: {ex.Message}";
            SetState(UpdateState.Failed);
        }
        finally
        {
            // Always cleanup downloaded file from initial download folder, 
            // validated from new directory before install anyway. 
            TryDeleteFile(destinationPath);
        }
    }

    private void SetState(UpdateState state) => CurrentState = state;

    /// <summary>
    /// Validating and Installing do not touch the enabled flags or the .NET message, so the values
    /// from the previous state remain; for example, IsUpdateButtonEnabled stays false after
    /// Downloading. All eleven properties are notified whatever the state.
    /// </summary>
    private void UpdateUIState()
    {
        switch (_currentState)
        {
            case UpdateState.Initial:
                StatusMessage = translation.UpdateControls.NewArtVersion;
                IsCheckboxVisible = true;
                ProgressBarVisibility = "Collapsed";
                IsProgressIndicatorVisible = false;
                IsUpdateButtonVisible = true;
                IsCancelButtonVisible = false;
                IsCloseButtonVisible = true;
                IsUpdateButtonEnabled = true;
                IsCancelButtonEnabled = true;
                // The .NET 8 check runs again on each return to Initial; the notice text is empty
                // and collapsed when the check passes.
                DotNetMessage = CommonUtils.IsDotnet8OrHigherInstalled() ? string.Empty : translation.UpdateControls.DotNetUpdate;
                DotNetMessageVisibility = CommonUtils.IsDotnet8OrHigherInstalled() ? "Collapsed" : "Visible";
                break;
            case UpdateState.Downloading:
                StatusMessage = translation.UpdateControls.DownloadLatest;
                IsCheckboxVisible = false;
                ProgressBarVisibility = "Visible";
                // The .NET notice is collapsed once a download starts, while its text is left as
                // it was.
                DotNetMessageVisibility = "Collapsed";
                IsProgressIndicatorVisible = false;
                IsUpdateButtonVisible = true;
                IsCancelButtonVisible = false;
                IsCloseButtonVisible = false;
                IsUpdateButtonEnabled = false;
                IsCancelButtonEnabled = true;
                break;
            case UpdateState.Validating:
                StatusMessage = translation.UpdateControls.CheckIntegrity;
                IsCheckboxVisible = false;
                ProgressBarVisibility = "Collapsed";
                IsProgressIndicatorVisible = true;
                IsUpdateButtonVisible = false;
                IsCancelButtonVisible = false;
                IsCloseButtonVisible = false;
                break;
            case UpdateState.Installing:
                StatusMessage = translation.UpdateControls.Installing;
                IsCheckboxVisible = false;
                ProgressBarVisibility = "Collapsed";
                IsProgressIndicatorVisible = true;
                IsUpdateButtonVisible = false;
                IsCancelButtonVisible = false;
                IsCloseButtonVisible = false;
                break;
            // StatusMessage is not set here; callers assign the failure text before calling
            // SetState(Failed), and the notification below publishes it.
            case UpdateState.Failed:
                IsCheckboxVisible = false;
                ProgressBarVisibility = "Collapsed";
                IsProgressIndicatorVisible = false;
                IsUpdateButtonVisible = false;
                IsCancelButtonVisible = false;
                IsCloseButtonVisible = true;
                IsUpdateButtonEnabled = true;
                IsCancelButtonEnabled = true;
                break;
            // StatusMessage is not set, so it keeps the Installing text from the previous state.
            case UpdateState.Success:
                IsCheckboxVisible = false;
                ProgressBarVisibility = "Collapsed";
                IsProgressIndicatorVisible = false;
                IsUpdateButtonVisible = false;
                IsCancelButtonVisible = false;
                IsCloseButtonVisible = true;
                break;
        }

        OnPropertyChanged(nameof(StatusMessage));
        OnPropertyChanged(nameof(DotNetMessage));
        OnPropertyChanged(nameof(DotNetMessageVisibility));
        OnPropertyChanged(nameof(IsCheckboxVisible));
        OnPropertyChanged(nameof(ProgressBarVisibility));
        OnPropertyChanged(nameof(IsProgressIndicatorVisible));
        OnPropertyChanged(nameof(IsUpdateButtonVisible));
        OnPropertyChanged(nameof(IsCancelButtonVisible));
        OnPropertyChanged(nameof(IsCloseButtonVisible));
        OnPropertyChanged(nameof(IsUpdateButtonEnabled));
        OnPropertyChanged(nameof(IsCancelButtonEnabled));
    }

    /// <summary>
    /// Path.GetFileName strips any directory part of the server's file name: "builds/app.msi"
    /// becomes "app.msi", joined to the Downloads folder. A null or empty name, or one that ends
    /// with a separator, returns an empty string.
    /// </summary>
    private string GetDownloadDestinationPath(VersionInfo latestVersion)
    {
        string fileName = Path.GetFileName(latestVersion.FileName);
        if (string.IsNullOrEmpty(fileName))
        {
            return string.Empty;
        }

        return Path.Combine(_downloadFolderPath, fileName);
    }

    /// <summary>
    /// Returns quietly for an empty path or a missing file, and swallows any exception from the
    /// delete, so callers in finally blocks never throw from here.
    /// </summary>
    private static void TryDeleteFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            return;
        }

        try
        {
            File.Delete(filePath);
        }
        catch (Exception)
        {
            // Best effort cleanup, but don't crash.
        }
    }

    /// <summary>
    /// Closes whichever window is currently active; if none is active, the null-conditional call
    /// does nothing.
    /// </summary>
    private static void Close() => Application.Current.Windows.OfType<Window>().SingleOrDefault(w => w.IsActive)?.Close();

    /// <summary>
    /// Builds a record in the auto-update category and hands it to the telemetry service;
    /// properties may be null.
    /// </summary>
    private void TrackEvent(string eventName, TelemetryProperties? properties = null)
    {
        TelemetryRecord Record = _telemetryService.CreateTelemetryRecord(TelemetryCategory.AutoUpdateUserControl, eventName, properties);
        _telemetryService.SetTelemetryRecord(Record);
    }

    protected void OnPropertyChanged(string propertyName)
    {
        // The null-conditional makes a notification with no subscribers a no-op.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
