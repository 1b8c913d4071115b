using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.Telemetry;
using ZalroRia.Telemetry.Service;
using ZalroRia.Utils;
using ZalroRia.Utils.UpdateServices;

namespace ZalroRia.ViewModels;

/// <summary>
/// View model for managing ACS UI states.
/// </summary>
public class AcsUserControlViewModel : System.ComponentModel.INotifyPropertyChanged, IDisposable
{
    readonly ITelemetryService _telemetryService;
    readonly IApiService _apiService;
    readonly INetworkConnectivityService _connectivityService;
    readonly IFileDownloadService _fileDownloader;
    readonly IFileIntegrityService _fileIntegrity;
    readonly IMsiInstallService _msiInstaller;
    readonly IAcsQueryService _acsQuery;
    readonly IAcsPopupService _popupService;

    // Source of ACS version information.
    static readonly string BaseUrl = "https://api.vendor.example/";
    static readonly string ApiUrl = $"{BaseUrl}v2/vendor/_trust/tuf/targets/camera-station.json";

    // volatile: the refresh thread writes these fields; the UI thread reads them later.
    // There is no cross-field invariant, so per-field atomicity is sufficient.
    volatile VersionInfo? _latestPublishedAcsInfo = null;
    VersionInfo? _latestPublishedAcsLegacyInfo = null;
    VersionInfo? _latestPublishedAcsProInfo = null;

    AcsControlState _currentState = AcsControlState.Idle;
    bool _disposed = false;
    /// <summary>
    /// These flags are 0 or 1 and are flipped with Interlocked.CompareExchange, so each event is
    /// sent once even if two threads reach it together.
    /// </summary>
    int _hasReportedApiUnavailable;
    int _hasReportedTrack;
    int _hasReportedVersionState;

    readonly Translations _translation = AppInfo.Translation;
    /// <summary>
    /// Replaced after every download or install, because a cancelled source cannot be reused.
    /// </summary>
    CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
    /// <summary>
    /// Initial and maximum count of 1: at most one refresh runs at a time.
    /// </summary>
    readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// true while the user is downloading or installing. Without this check, a refresh could change
    /// the state mid-install and corrupt the install flow. For example, if the installer requests a reboot.
    /// </summary>
    bool IsOperationInProgress => _currentState != AcsControlState.Idle;

    const string AcsProApiPath = "telvonex-camera-station/telvonex-camera-station-pro/amd64/windows/active";
    const string AcsLegacyApiPath = "telvonex-camera-station/telvonex-camera-station-test/amd64/windows/active";
    const string ExeRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{2C76687B-BE8D-4a67-9558-9D34729FB7B9}_is1";
    const string MsiRegistryPath = @"SOFTWARE\Telvonex Communications\TELVONEX Camera Station";
    const string WorkDirRootName = "ACS_Pro";
    const int WorkDirIdLength = 6;
    const string Acs5ReleaseNotesUrl = "https://www.vendor.example/ftp/pub_soft/cam_srv/cam_station/latest/relnote.txt";
    const string AcsProReleaseNotesUrl = "https://www.vendor.example/ftp/pub_soft/cam_srv/cam_station_pro/latest/relnote.txt";

    string _acsHeaderText;
    string _installedVersionText;
    string _onlineStatusText;
    bool _isReleaseNotesEnabled;
    double _downloadProgress;
    Visibility _downloadProgressBarVisibility = Visibility.Collapsed;
    Visibility _downloadButtonVisibility;
    Visibility _cancelButtonVisibility = Visibility.Collapsed;
    Visibility _startButtonVisibility;
    Visibility _loadingRingVisibility = Visibility.Collapsed;
    bool _isDownloadButtonEnabled = true;
    bool _isDownloadButtonDefault = true;
    bool _isStartButtonDefault;
    string _installInfoText;
    readonly AsyncRelayCommand _downloadAndInstallCommand;

    /// <summary>
    /// Gets or sets the header text for ACS version.
    /// </summary>
    public string AcsHeaderText
    {
        get => _acsHeaderText;
        private set
        {
            _acsHeaderText = value;
            OnPropertyChanged(nameof(AcsHeaderText));
        }
    }

    /// <summary>
    /// Gets or sets the currently installed version text.
    /// </summary>
    public string InstalledVersionText
    {
        get => _installedVersionText;
        private set
        {
            _installedVersionText = value;
            OnPropertyChanged(nameof(InstalledVersionText));
        }
    }

    /// <summary>
    /// Gets or sets the online status text.
    /// </summary>
    public string OnlineStatusText
    {
        get => _onlineStatusText;
        private set
        {
            _onlineStatusText = value;
            OnPropertyChanged(nameof(OnlineStatusText));
        }
    }

    public bool IsReleaseNotesEnabled
    {
        get => _isReleaseNotesEnabled;
        private set
        {
            _isReleaseNotesEnabled = value;
            OnPropertyChanged(nameof(IsReleaseNotesEnabled));
        }
    }

    /// <summary>
    /// Gets or sets the download progress.
    /// </summary>
    public double DownloadProgress
    {
        get => _downloadProgress;
        private set
        {
            _downloadProgress = value;
            OnPropertyChanged(nameof(DownloadProgress));
        }
    }

    /// <summary>
    /// Gets or sets the download progress bar visibility.
    /// </summary>
    public Visibility DownloadProgressBarVisibility
    {
        get => _downloadProgressBarVisibility;
        private set
        {
            _downloadProgressBarVisibility = value;
            OnPropertyChanged(nameof(DownloadProgressBarVisibility));
        }
    }

    /// <summary>
    /// Gets or sets the download button visibility.
    /// </summary>
    public Visibility DownloadButtonVisibility
    {
        get => _downloadButtonVisibility;
        private set
        {
            _downloadButtonVisibility = value;
            OnPropertyChanged(nameof(DownloadButtonVisibility));
        }
    }

    /// <summary>
    /// Gets or sets whether the download button is enabled.
    /// </summary>
    public bool IsDownloadButtonEnabled
    {
        get => _isDownloadButtonEnabled;
        private set
        {
            _isDownloadButtonEnabled = value;
            OnPropertyChanged(nameof(IsDownloadButtonEnabled));
        }
    }

    /// <summary>
    /// Gets or sets whether the download button is the default button.
    /// </summary>
    public bool IsDownloadButtonDefault
    {
        get => _isDownloadButtonDefault;
        private set
        {
            _isDownloadButtonDefault = value;
            OnPropertyChanged(nameof(IsDownloadButtonDefault));
        }
    }

    /// <summary>
    /// Gets or sets the start button visibility.
    /// </summary>
    public Visibility StartButtonVisibility
    {
        get => _startButtonVisibility;
        private set
        {
            _startButtonVisibility = value;
            OnPropertyChanged(nameof(StartButtonVisibility));
        }
    }

    public bool IsStartButtonDefault
    {
        get => _isStartButtonDefault;
        private set
        {
            _isStartButtonDefault = value;
            OnPropertyChanged(nameof(IsStartButtonDefault));
        }
    }

    /// <summary>
    /// Gets or sets the cancel button visibility.
    /// </summary>
    public Visibility CancelButtonVisibility
    {
        get => _cancelButtonVisibility;
        private set
        {
            _cancelButtonVisibility = value;
            OnPropertyChanged(nameof(CancelButtonVisibility));
        }
    }

    /// <summary>
    /// Gets or sets the loading ring visibility.
    /// </summary>
    public Visibility LoadingRingVisibility
    {
        get => _loadingRingVisibility;
        private set
        {
            _loadingRingVisibility = value;
            OnPropertyChanged(nameof(LoadingRingVisibility));
        }
    }

    /// <summary>
    /// Gets or sets the install info text.
    /// </summary>
    public string InstallInfoText
    {
        get => _installInfoText;
        private set
        {
            _installInfoText = value;
            OnPropertyChanged(nameof(InstallInfoText));
        }
    }

    /// <summary>
    /// Gets the text for the release notes.
    /// </summary>
    public string ReleaseNoteText => _translation.UpdateControls.ReadReleaseNotes;

    /// <summary>
    /// Gets the text for the launch button.
    /// </summary>
    public string LaunchButtonText => _translation.UpdateControls.Launch;

    /// <summary>
    /// Gets the text for the download button.
    /// </summary>
    public string DownloadButtonText => _translation.UpdateControls.Download;

    /// <summary>
    /// Gets the cancel button text.
    /// </summary>
    public string CancelButtonText => _translation.Common.Cancel;

    /// <summary>
    /// Command to download and install the latest ACS version. Disabled while an operation is running.
    /// </summary>
    public ICommand DownloadAndInstallCommand => _downloadAndInstallCommand;

    /// <summary>
    /// Command to start the installed ACS version.
    /// </summary>
    public ICommand StartAcsCommand { get; }

    /// <summary>
    /// Command to cancel the installation process.
    /// </summary>
    public ICommand CancelDownloadCommand { get; }

    /// <summary>
    /// Command to open the release notes (takes user to the download site).
    /// </summary>
    public ICommand OpenReleaseNotesCommand { get; }

    /// <summary>
    /// Property changed notification event.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public AcsUserControlViewModel(
        ITelemetryService telemetryService,
        IApiService apiService,
        INetworkConnectivityService connectivityService,
        IFileDownloadService fileDownloader,
        IFileIntegrityService fileIntegrity,
        IMsiInstallService msiInstaller,
        IAcsQueryService acsQuery,
        IAcsPopupService popupService)
    {
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
        _connectivityService = connectivityService ?? throw new ArgumentNullException(nameof(connectivityService));
        _fileDownloader = fileDownloader ?? throw new ArgumentNullException(nameof(fileDownloader));
        _fileIntegrity = fileIntegrity ?? throw new ArgumentNullException(nameof(fileIntegrity));
        _msiInstaller = msiInstaller ?? throw new ArgumentNullException(nameof(msiInstaller));
        _acsQuery = acsQuery ?? throw new ArgumentNullException(nameof(acsQuery));
        _popupService = popupService ?? throw new ArgumentNullException(nameof(popupService));

        // _acsQuery must be assigned before this call. UpdateUI sets the header again on each
        // refresh.
        AcsHeaderText = GetAcsTrackName();
        InstalledVersionText = _translation.UpdateControls.Version;
        OnlineStatusText = _translation.SwitchControl.DeterminingVersion;
        InstallInfoText = _translation.Acs.InstallInfoText;
        // CanExecute blocks a second download while the state is not Idle.
        _downloadAndInstallCommand = new AsyncRelayCommand(DownloadAndInstallAsync, () => !IsOperationInProgress);
        StartAcsCommand = new RelayCommand(StartAcs);
        CancelDownloadCommand = new RelayCommand(CancelDownload);
        OpenReleaseNotesCommand = new RelayCommand(OpenReleaseNotes);

        // Both handlers are removed in Dispose so the services do not keep this view model alive.
        _connectivityService.InternetAvailabilityChanged += OnNetworkAvailabilityChanged;
        _popupService.LandingPageClosed += OnLandingPageClosed;
    }

    public async Task RefreshAsync()
    {
        await RefreshDataAsync();
    }

    /// <summary>
    /// Checks ACS installation status and online update availability.
    /// </summary>
    async Task RefreshDataAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Checked before the gate, so a refresh requested during download or install never changes
        // state. DownloadAndInstallAsync starts a new refresh in its finally once the state is
        // back to Idle.
        if (IsOperationInProgress)
        {
            return;
        }

        try
        {
            // Zero timeout: an overlapping refresh, whether from a network change, a landing page
            // close or the end of an install, is dropped rather than queued.
            // ObjectDisposedException is caught because Dispose can dispose the gate while a
            // handler is still starting a refresh.
            if (!await _refreshGate.WaitAsync(millisecondsTimeout: 0))
            {
                return;
            }
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        try
        {
            // When the availability check fails, the legacy and Pro fields keep the values from
            // the last fetch, and DetermineUIStates still runs with them.
            ApiResult<bool> isOnlineResult = await _acsQuery.IsApiAvailable(ApiUrl);
            if (isOnlineResult.Value)
            {
                ApiResult<VersionInfo?> legacyResult = await _apiService.GetLatestPublishedVersionInfoAsync(ApiUrl, AcsLegacyApiPath);
                // A null result clears the stored info for this track.
                _latestPublishedAcsLegacyInfo = legacyResult?.Value;
                if (legacyResult?.Failure != null)
                {
                    ReportApiUnavailable(legacyResult.Failure);
                }

                ApiResult<VersionInfo?> proResult = await _apiService.GetLatestPublishedVersionInfoAsync(ApiUrl, AcsProApiPath);
                _latestPublishedAcsProInfo = proResult?.Value;
                if (proResult?.Failure != null)
                {
                    ReportApiUnavailable(proResult.Failure);
                }
            }
            else
            {
                ReportApiUnavailable(isOnlineResult.Failure);
            }

            DetermineUIStates();
        }
        catch (HttpRequestException)
        {
            // The message is chosen by current connectivity, not by the exception: service
            // unavailable when online, no internet otherwise.
            InvokeOnUiThread(() => OnlineStatusText = _connectivityService.IsInternetAvailable ? _translation.UpdateControls.ServiceUnavailable : _translation.UpdateControls.NoInternet);
        }
        catch (Exception exception)
        {
            _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.AcsUserControl, "ErrorOccurred", exception);
            Log.Error($"Unexpected error during ACS refresh: {exception.Message}");
            InvokeOnUiThread(() => OnlineStatusText = _connectivityService.IsInternetAvailable ? _translation.UpdateControls.ServiceUnavailable : _translation.UpdateControls.NoInternet);
        }
        finally
        {
            try
            {
                // When the landing-page branch of DetermineUIStates has already released, this
                // release finds the count at its maximum of 1 and throws SemaphoreFullException.
                _refreshGate.Release();
            }
            catch (SemaphoreFullException)
            {
                // The gate can already be signaled. Whether it can be released is known only after the release attempt.
            }
            catch (ObjectDisposedException)
            {
                // The component can become disposed while a refresh completes.
            }
        }
    }

    /// <summary>
    /// Analyzes the installed version, online availability, and update state.
    /// </summary>
    void DetermineUIStates()
    {
        var isInstalled = _acsQuery.IsAcsInstalled();
        var isOnline = _connectivityService.IsInternetAvailable;
        var proPathSelected = _acsQuery.IsProPathSelected();
        var proLandingPageShown = _acsQuery.IsProLandingPageShown();
        var installedVersion = _acsQuery.GetInstalledVersion();

        // Pro track when the installed version is above 6.0 or the Pro path was chosen. A null
        // installed version never compares as greater, so it takes the legacy branch. 6.0.0 counts
        // as greater than 6.0 because the missing build number of 6.0 is -1, while a two-part 6.0
        // does not. The same rule is repeated in UpdateUI, OpenReleaseNotes and GetAcsTrackName
        // and must stay identical in all four.
        if (installedVersion > new Version(6, 0) || proPathSelected)
        {
            // Written on the refresh thread and read later by UpdateUI and the download flow,
            // hence the volatile field.
            _latestPublishedAcsInfo = _latestPublishedAcsProInfo;

            // Reported once per instance lifetime. This flag is never reset, so a later change of
            // track is not reported.
            if (Interlocked.CompareExchange(ref _hasReportedTrack, 1, 0) == 0)
            {
                TrackEvent(
                    "AcsTrackSelected",
                    new TelemetryProperties
                    {
                        { TelemetryProperty.AcsTrack, "Pro" }
                    });
            }
        }
        else
        {
            // Show ACS Pro landing page on systems without installed ACS 5.
            if (_latestPublishedAcsProInfo != null && !proLandingPageShown)
            {
                TrackEvent(
                    "AcsLandingPageShown",
                    new TelemetryProperties
                    {
                        { TelemetryProperty.AcsInstalledVersion, installedVersion?.ToString() ?? string.Empty }
                    });

                try
                {
                    // Released before the landing page is shown so that the refresh started by
                    // LandingPageClosed can take the gate. With the zero-timeout wait in
                    // RefreshDataAsync, a gate still held here would make that refresh return at
                    // once. The finally of RefreshDataAsync releases a second time, which is why
                    // it tolerates SemaphoreFullException.
                    _refreshGate.Release();
                }
                catch (ObjectDisposedException)
                {
                    // The component can become disposed while a refresh completes.
                }
                InvokeOnUiThread(_popupService.ShowLandingPage);
                // Returning here skips UpdateUI, so the status text keeps its previous value until
                // the refresh that runs after the landing page closes.
                return;
            }

            _latestPublishedAcsInfo = _latestPublishedAcsLegacyInfo;

            if (Interlocked.CompareExchange(ref _hasReportedTrack, 1, 0) == 0)
            {
                TrackEvent(
                    "AcsTrackSelected",
                    new TelemetryProperties
                    {
                        { TelemetryProperty.AcsTrack, "Legacy" }
                    });
            }
        }

        // For a machine without ACS, UpdateUI decides by isInstalled, not by this flag.
        var updateAvailable = _latestPublishedAcsInfo != null
                              && _latestPublishedAcsInfo.VersionNumber.CompareTo(installedVersion) > 0;

        // The queries above run on the calling thread; only the property changes are marshalled to
        // the UI thread.
        InvokeOnUiThread(() => UpdateUI(isInstalled, isOnline, updateAvailable, installedVersion, proPathSelected));
    }

    /// <summary>
    /// Updates the user interface using the supplied state.
    /// </summary>
    /// <remarks>
    /// Use this method to control the appearance and visibility of download progress indicators
    /// based on the current installation state.
    /// </remarks>
    void UpdateUI(bool isInstalled, bool isOnline, bool updateAvailable, Version installedVersion, bool proPathSelected)
    {
        InstalledVersionText = isInstalled ? $"{_translation.UpdateControls.Version}{installedVersion}" : _translation.UpdateControls.NotInstalled;
        StartButtonVisibility = isInstalled ? Visibility.Visible : Visibility.Collapsed;
        // This is the complement of IsDownloadButtonDefault below, so exactly one of the two
        // buttons is default.
        IsStartButtonDefault = !updateAvailable || !isOnline;
        // Visible only when online, when release info is known, and when ACS is missing or older
        // than the release.
        DownloadButtonVisibility = isOnline && _latestPublishedAcsInfo != null && (!isInstalled || updateAvailable)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Equivalent to !isInstalled || updateAvailable.
        IsDownloadButtonEnabled = !isInstalled || (isInstalled && updateAvailable);
        IsDownloadButtonDefault = updateAvailable && isOnline;
        AcsHeaderText = installedVersion > new Version(6, 0) || proPathSelected ? _translation.Acs.AcsProName : _translation.Acs.Acs5Name;

        // The branch order sets priority. Offline wins over missing release info, and
        // not-installed wins over the update check, so a fresh machine shows the latest version
        // rather than an up-to-date text.
        if (!isOnline)
        {
            IsReleaseNotesEnabled = false;
            OnlineStatusText = _translation.UpdateControls.NoInternet;
        }
        else if (_latestPublishedAcsInfo == null)
        {
            IsReleaseNotesEnabled = false;
            OnlineStatusText = _translation.UpdateControls.ServiceUnavailable;
        }
        else if (!isInstalled)
        {
            IsReleaseNotesEnabled = true;
            OnlineStatusText = _translation.UpdateControls.NewVersion + _latestPublishedAcsInfo.VersionNumber;

            // _hasReportedVersionState allows one of the three version events per instance until
            // DownloadAndInstallAsync resets it after an install action.
            if (Interlocked.CompareExchange(ref _hasReportedVersionState, 1, 0) == 0)
            {
                TrackEvent(
                    "AcsNotInstalled",
                    new TelemetryProperties
                    {
                        { TelemetryProperty.AcsLatestVersion, _latestPublishedAcsInfo.VersionNumber.ToString() }
                    });
            }
        }
        else if (updateAvailable)
        {
            IsReleaseNotesEnabled = true;
            OnlineStatusText = _translation.UpdateControls.NewVersion + _latestPublishedAcsInfo.VersionNumber;

            if (Interlocked.CompareExchange(ref _hasReportedVersionState, 1, 0) == 0)
            {
                TrackEvent(
                    "AcsUpdateAvailable",
                    new TelemetryProperties
                    {
                        { TelemetryProperty.AcsInstalledVersion, installedVersion.ToString() },
                        { TelemetryProperty.AcsLatestVersion, _latestPublishedAcsInfo.VersionNumber.ToString() }
                    });
            }
        }
        else
        {
            IsReleaseNotesEnabled = true;
            OnlineStatusText = _translation.UpdateControls.VersionIsLatest;

            if (Interlocked.CompareExchange(ref _hasReportedVersionState, 1, 0) == 0)
            {
                TrackEvent(
                    "AcsAlreadyUpToDate",
                    new TelemetryProperties
                    {
                        { TelemetryProperty.AcsInstalledVersion, installedVersion.ToString() }
                    });
            }
        }
    }

    /// <summary>
    /// Updates the control state for ACS and refreshes the UI.
    /// </summary>
    void SetState(AcsControlState state)
    {
        _currentState = state;
        // Raised after _currentState changes so that CanExecute, which reads
        // IsOperationInProgress, sees the new state and blocks a second start while busy.
        _downloadAndInstallCommand.RaiseCanExecuteChanged();
        switch (state)
        {
            case AcsControlState.Downloading:
                DownloadProgressBarVisibility = Visibility.Visible;
                DownloadButtonVisibility = Visibility.Collapsed;
                IsDownloadButtonEnabled = false;
                IsDownloadButtonDefault = false;
                StartButtonVisibility = Visibility.Collapsed;
                CancelButtonVisibility = Visibility.Visible;
                LoadingRingVisibility = Visibility.Collapsed;
                break;

            case AcsControlState.Processing:
                DownloadProgressBarVisibility = Visibility.Collapsed;
                DownloadButtonVisibility = Visibility.Collapsed;
                IsDownloadButtonEnabled = false;
                IsDownloadButtonDefault = false;
                StartButtonVisibility = Visibility.Collapsed;
                CancelButtonVisibility = Visibility.Collapsed;
                LoadingRingVisibility = Visibility.Visible;
                break;

            // Idle restores only the progress and busy indicators. Download and start button
            // visibility and the default buttons are recomputed by the refresh started in the
            // finally of DownloadAndInstallAsync.
            case AcsControlState.Idle:
                DownloadProgress = 0;
                DownloadProgressBarVisibility = Visibility.Collapsed;
                CancelButtonVisibility = Visibility.Collapsed;
                LoadingRingVisibility = Visibility.Collapsed;
                IsDownloadButtonEnabled = true;
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Downloads and installs ACS.
    /// </summary>
    async Task DownloadAndInstallAsync()
    {
        var isFullInstall = _acsQuery.IsFullInstall();

        // The version information can be missing if the update service was unavailable.
        if (_latestPublishedAcsInfo == null)
        {
            UIManager.MessageBox(
                _translation.UpdateControls.ServiceUnavailable + "\n" + _translation.UpdateControls.DownloadFailed,
                _translation.Common.Error,
                icon: CustomMessageBoxWindow.MessageBoxIcon.Error);
            // This return is before the try, so no state change, refresh or cleanup follows.
            return;
        }

        // Declared outside try so the finally can clean up, including after a cancellation thrown from a util.
        string? workDir = null;

        try
        {
            // Download ACS installer with progress tracking.
            SetState(AcsControlState.Downloading);
            OnlineStatusText = _translation.UpdateControls.DownloadLatest;

            var fileName = _latestPublishedAcsInfo.FileName;
            var downloadUrl = _latestPublishedAcsInfo.DownloadUrl;
            var expectedSha512 = _latestPublishedAcsInfo.Sha512;
            var expectedLength = _latestPublishedAcsInfo.Length;

            // Validate the fetched installer metadata (filename, UNC-bearing URL etc.) before it can be combined
            // with the working directory or handed to the downloader / the process-running installer.
            if (!InstallerMetadataValidator.IsValidInstallerFileName(fileName) ||
                !InstallerMetadataValidator.IsValidDownloadUrl(downloadUrl))
            {
                Log.Error($"ACS: rejected installer metadata from update API (fileName='{fileName}', url='{InstallerMetadataValidator.DescribeUrlForLog(downloadUrl)}').");
                TrackEvent(
                    "AcsInvalidInstallerMetadata",
                    new TelemetryProperties
                    {
                        { TelemetryProperty.Message, "Rejected installer metadata from update API." }
                    });
                // Identical message as in ServiceUnavailable/DownloadFailed; no info to users.
                UIManager.MessageBox(
                    _translation.UpdateControls.DownloadFailed,
                    _translation.Common.Error,
                    icon: CustomMessageBoxWindow.MessageBoxIcon.Error);
                // This return is inside the try, so the finally still resets the state, starts a
                // refresh and runs cleanup with workDir still null.
                return;
            }

            workDir = BuildInstallerWorkDirPath();
            // CreateDirectory also creates the ACS_Pro root if it is missing, and does nothing if
            // the folder already exists.
            Directory.CreateDirectory(workDir);

            var installerFileName = fileName;
            var destinationPath = Path.Join(workDir, installerFileName);

            // Progress<T> captures the synchronization context when it is created, so when this
            // runs on the UI thread the callbacks set DownloadProgress there.
            var progress = new Progress<double>(percent =>
            {
                DownloadProgress = percent;
            });

            var downloadStopwatch = Stopwatch.StartNew();
            // Download until completion or cancellation.
            var cancellationToken = _cancellationTokenSource.Token;
            // The token is taken once. The source is swapped in the finally, so a Cancel after
            // this operation ends reaches only the new source.
            await _fileDownloader.DownloadFileAsync(downloadUrl, destinationPath, progress, cancellationToken);
            downloadStopwatch.Stop();

            TrackEvent(
                "AcsDownloadedSuccessfully",
                new TelemetryProperties
                {
                    { TelemetryProperty.Message, $"Successfully downloaded ACS version: {_latestPublishedAcsInfo.VersionNumber}" },
                    { TelemetryProperty.ElapsedTime, downloadStopwatch.Elapsed.ToString("c") }
                });

            // Validate the downloaded ACS file integrity.
            SetState(AcsControlState.Processing);
            OnlineStatusText = _translation.UpdateControls.CheckIntegrity;

            // The downloaded file is checked against the length and SHA-512 from the API before
            // anything is unpacked or run. On a mismatch the file is deleted and the flow stops
            // here.
            if (!await _fileIntegrity.ValidateFileIntegrity(destinationPath, expectedLength, expectedSha512))
            {
                TrackEvent(
                    "AcsDownloadedFileIntegrityFailed",
                    new TelemetryProperties
                    {
                        { TelemetryProperty.AcsLatestVersion, _latestPublishedAcsInfo.VersionNumber.ToString() }
                    });
                await FileCleanupUtils.TryDeleteFileWithRetryAsync(destinationPath);
                OnlineStatusText = _translation.UpdateControls.DownloadFailed;
                return;
            }

            // Extract MSI from the ZIP archive, if needed.
            var installerPath = destinationPath;
            // The choice follows the extension of the API file name, compared without regard to
            // case, not the content of the file.
            var isZipPackage = Path.GetExtension(fileName)
                .Equals(".zip", StringComparison.OrdinalIgnoreCase);

            if (isZipPackage)
            {
                OnlineStatusText = _translation.UpdateControls.UnpackFiles;

                // Fresh temp subfolder (next to the zip, freed by the final CleanupWorkDirAsync). Cleared in case of extraction retries.
                var extractFolder = Path.Join(workDir, "ExtractedInstaller");
                // Cleared first so that files from an earlier extraction into the same folder are
                // not mixed in.
                await FileCleanupUtils.TryDeleteDirectoryWithRetryAsync(extractFolder);
                Directory.CreateDirectory(extractFolder);

                // Process and unpack the installer; blocking, run on a background thread.
                await Task.Run(() => ZipFile.ExtractToDirectory(destinationPath, extractFolder));

                var msiFiles = Directory.GetFiles(
                    extractFolder,
                    "*.msi",
                    SearchOption.AllDirectories);

                if (msiFiles.Length == 0)
                {
                    TrackEvent(
                        "AcsNoMsiInZip",
                        new TelemetryProperties
                        {
                            { TelemetryProperty.AcsLatestVersion, _latestPublishedAcsInfo.VersionNumber.ToString() }
                        });
                    UIManager.MessageBox(
                        "No MSI file found in the ZIP package.",
                        _translation.Common.Error,
                        icon: CustomMessageBoxWindow.MessageBoxIcon.Error);
                    return;
                }

                // With several MSI files, the first in file-system enumeration order is taken.
                installerPath = msiFiles[0];

                // Validate the extracted MSI installer integrity.
                OnlineStatusText = _translation.UpdateControls.CheckIntegrity;
                // The extracted file has no published length or hash, so the expected values are
                // null here.
                if (!await _fileIntegrity.ValidateFileIntegrity(installerPath, null, null, false, false, false))
                {
                    TrackEvent(
                        "AcsExtractedMsiIntegrityFailed",
                        new TelemetryProperties
                        {
                            { TelemetryProperty.AcsLatestVersion, _latestPublishedAcsInfo.VersionNumber.ToString() }
                        });
                    UIManager.MessageBox(
                        "Extracted MSI file failed integrity check.",
                        _translation.Common.Error,
                        icon: CustomMessageBoxWindow.MessageBoxIcon.Error);
                    return;
                }
            }

            // isFullInstall was read at the start. When it is false, only the client MSI unpacked
            // from the full installer is installed.
            if (!isFullInstall)
            {
                OnlineStatusText = _translation.UpdateControls.UnpackFiles;
                var unpackFolder = Path.Join(workDir, "UnpackedClientInstaller");

                // Null or empty means extraction failed; ExtractClientInstallerAsync has already
                // logged the failure and sent telemetry.
                installerPath = await ExtractClientInstallerAsync(installerPath, unpackFolder, cancellationToken);
                if (string.IsNullOrEmpty(installerPath))
                {
                    UIManager.MessageBox(
                        "Error unpacking the client installer.",
                        _translation.Common.Error,
                        icon: CustomMessageBoxWindow.MessageBoxIcon.Error);
                    return;
                }

                // Validate the unpacked client installer integrity.
                OnlineStatusText = _translation.UpdateControls.CheckIntegrity;
                if (!await _fileIntegrity.ValidateFileIntegrity(installerPath, null, null, false, false, false))
                {
                    TrackEvent(
                        "AcsClientInstallerIntegrityFailed",
                        new TelemetryProperties
                        {
                            { TelemetryProperty.AcsLatestVersion, _latestPublishedAcsInfo.VersionNumber.ToString() }
                        });
                    UIManager.MessageBox(
                        "Client installer failed the integrity check.",
                        _translation.Common.Error,
                        icon: CustomMessageBoxWindow.MessageBoxIcon.Error);
                    return;
                }
            }

            // Checks performed. Begin installation.
            OnlineStatusText = _translation.Acs.InstallingAcs;
            await StartInstallationAsync(installerPath, cancellationToken);
        }
        catch (TaskCanceledException ex)
        {
            // TaskCanceledException derives from OperationCanceledException, so this catch must
            // stay before the general cancellation catch. If this source was not cancelled, the
            // cancellation came from elsewhere, such as a request timeout, and is reported as a
            // download timeout.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.AcsUserControl, "AcsDownloadCanceled", ex);
            }
            else
            {
                Log.Error($"ACS download timed out: {ex.Message}");
                _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.AcsUserControl, "AcsDownloadTimeout", ex);
                UIManager.MessageBox(
                    _translation.UpdateControls.DownloadFailed,
                    _translation.Common.Error,
                    icon: CustomMessageBoxWindow.MessageBoxIcon.Error);
            }
        }
        catch (OperationCanceledException ex)
        {
            // The installer download is cancelled from the UI (the user confirms the cancel dialog).
            _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.AcsUserControl, "AcsDownloadCanceled", ex);
        }
        catch (IOException ex)
        {
            _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.AcsUserControl, "AcsIOException", ex);
            UIManager.MessageBox(
                _translation.UpdateControls.DownloadFailed + "\n\n" + ex.Message,
                _translation.Common.Error,
                icon: CustomMessageBoxWindow.MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.AcsUserControl, "AcsInstallationFailed", ex);
            UIManager.MessageBox(
                "An unexpected error occurred:\n\n" + ex.Message,
                _translation.Common.Error,
                icon: CustomMessageBoxWindow.MessageBoxIcon.Error);
        }
        finally
        {
            // Order matters. The state returns to Idle first because RefreshDataAsync returns at
            // once while an operation is in progress. The token source is replaced because a
            // cancelled source stays cancelled and would abort the next download immediately. The
            // refresh is not awaited, so it runs alongside the cleanup of the working folder.
            SetState(AcsControlState.Idle);
            // Allow the version-state telemetry events to fire again after an install action.
            Interlocked.Exchange(ref _hasReportedVersionState, 0);
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();
            _ = RefreshDataAsync();

            // Remove installation downloads.
            try
            {
                await FileCleanupUtils.CleanupWorkDirAsync(workDir);
            }
            catch (Exception exception)
            {
                _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.AcsUserControl, "CleanupInstallationArtifactsFailed", exception);
            }
        }
    }

    /// <summary>
    /// Builds a unique working-folder path inside a root that does not exceed the MSI path limit.
    /// </summary>
    /// <returns>Printable full path to the working folder.</returns>
    static string BuildInstallerWorkDirPath()
    {
        // The "N" format gives 32 hex digits. The first 6 yield ids like "3f2a9c", out of 16^6 =
        // 16,777,216 values, and a path such as %TEMP%\ACS_Pro\3f2a9c. A short id keeps the nested
        // installer paths short.
        var rootDirectory = Path.GetTempPath();
        var randomId = Guid.NewGuid().ToString("N")[..WorkDirIdLength];
        return Path.Join(rootDirectory, WorkDirRootName, randomId);
    }

    /// <summary>
    /// Extracts the ACS client installer from the full ACS MSI installer.
    /// </summary>
    /// <param name="fullInstallerPath">MSI full installer from ACS.</param>
    /// <param name="unpackedDirectory">Directory that holds the unpacked installer.</param>
    /// <param name="cancellationToken">Token that cancels the extraction.</param>
    /// <returns>MSI client installer path or null in case of failure.</returns>
    async Task<string?> ExtractClientInstallerAsync(string fullInstallerPath, string unpackedDirectory, CancellationToken cancellationToken)
    {
        // Returns null on any failure except cancellation. Cancellation is rethrown so that the
        // caller treats it as a user cancel rather than an unpacking error.
        try
        {
            Directory.CreateDirectory(unpackedDirectory);

            // The administrative extraction writes an unpacked image of the full installer into
            // unpackedDirectory. The client MSI is searched for there afterward.
            var (success, exitCode) = await _msiInstaller.ExtractAdministrativeAsync(fullInstallerPath, unpackedDirectory, cancellationToken);
            if (!success)
            {
                Log.Error($"msiexec extraction exited with code {exitCode} for: {fullInstallerPath}");
                TrackExtractionFailure($"msiexec exit code: {exitCode}", fullInstallerPath, unpackedDirectory);
                return null;
            }

            var foundClientMsis = Directory.GetFiles(
                unpackedDirectory,
                "TELVONEXCameraStation*Client.msi",
                SearchOption.AllDirectories);

            if (foundClientMsis.Length == 0)
            {
                Log.Error($"No client MSI found after extraction in: {unpackedDirectory}");
                TrackExtractionFailure("No client MSI found after extraction", fullInstallerPath, unpackedDirectory);
                return null;
            }

            // With several matches, the first in file-system enumeration order is used.
            return foundClientMsis[0];
        }
        catch (OperationCanceledException)
        {
            // The cancellation comes from the active download UI, not from an extraction backend error.
            throw;
        }
        catch (Exception exception)
        {
            Log.Error($"ACS client installer extraction failed: {exception.Message}");
            TrackExtractionFailure(exception.Message, fullInstallerPath, unpackedDirectory);
            return null;
        }
    }

    /// <summary>
    /// Installs ACS from the specified extracted/unpacked installer with progress tracking.
    /// </summary>
    /// <param name="installerPath">Path to the extracted ACS installer.</param>
    /// <param name="cancellationToken">Token to cancel installation.</param>
    async Task StartInstallationAsync(string installerPath, CancellationToken cancellationToken)
    {
        // _latestPublishedAcsInfo is non-null here because DownloadAndInstallAsync returns before
        // reaching this call when it is null.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Install silently via the Windows Installer service.
            var (success, exitCode) = await _msiInstaller.InstallAsync(installerPath, null, true, true, null, cancellationToken);
            stopwatch.Stop();

            // 3010 = ERROR_SUCCESS_REBOOT_REQUIRED.
            if (exitCode == 3010)
            {
                // Tested before success so that a reboot-required result is counted under its own
                // event, whether or not success is also true.
                TrackEvent(
                    "AcsInstallationRestartRequired",
                    new TelemetryProperties
                    {
                        { TelemetryProperty.AcsUpdatedTo, _latestPublishedAcsInfo!.VersionNumber.ToString() },
                        { TelemetryProperty.ElapsedTime, stopwatch.Elapsed.ToString("c") },
                        { TelemetryProperty.AcsInstallDurationSeconds, stopwatch.Elapsed.TotalSeconds.ToString(CultureInfo.InvariantCulture) }
                    });
            }
            else if (success)
            {
                TrackEvent(
                    "AcsInstalledSuccessfully",
                    new TelemetryProperties
                    {
                        { TelemetryProperty.AcsUpdatedTo, _latestPublishedAcsInfo!.VersionNumber.ToString() },
                        { TelemetryProperty.ElapsedTime, stopwatch.Elapsed.ToString("c") },
                        { TelemetryProperty.AcsInstallDurationSeconds, stopwatch.Elapsed.TotalSeconds.ToString(CultureInfo.InvariantCulture) }
                    });
            }
            else
            {
                UIManager.MessageBox(
                    $"Installation failed with error code: {exitCode}",
                    _translation.Common.Error,
                    icon: CustomMessageBoxWindow.MessageBoxIcon.Error);

                Log.Error($"ACS installation failed with error code: {exitCode}");

                TrackEvent(
                    "AcsInstallationFailed",
                    new TelemetryProperties
                    {
                        { TelemetryProperty.InstallerExitCode, exitCode.ToString(CultureInfo.InvariantCulture) },
                        { TelemetryProperty.AcsUpdatedTo, _latestPublishedAcsInfo!.VersionNumber.ToString() }
                    });
            }
        }
        catch (OperationCanceledException ex)
        {
            // The user refused or aborted the UAC elevation prompt.
            _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.AcsUserControl, "AcsInstallationUacCancelled", ex);
            // Handled here, so a cancellation during install never reaches the cancellation
            // catches of DownloadAndInstallAsync and sends no download-cancel telemetry.
            UIManager.MessageBox(
                "The installation was cancelled by the user.",
                _translation.Common.Information,
                icon: CustomMessageBoxWindow.MessageBoxIcon.Information);
        }
        finally
        {
            // Stopped again for the exception path; stopping a Stopwatch that is already stopped
            // has no effect.
            stopwatch.Stop();
        }
    }

    /// <summary>
    /// Starts the ACS from the executable path in the registry.
    /// </summary>
    void StartAcs()
    {
        // The EXE installer stores the path in the Exe path.
        // The MSI installer stores the path in the MSI path.
        var displayIcon = RegistryUtils.GetLocalMachineString("DisplayIcon", null, ExeRegistryPath)
            ?? RegistryUtils.GetLocalMachineString("DisplayIcon", null, MsiRegistryPath);

        if (string.IsNullOrEmpty(displayIcon))
        {
            TrackEvent(
                "AcsPathNotFoundInRegistry",
                new TelemetryProperties
                {
                    { TelemetryProperty.Message, $@"Checked: {ExeRegistryPath}, {MsiRegistryPath}" }
                });

            UIManager.MessageBox(_translation.Acs.NoAcsFound,
                _translation.Common.Error,
                icon: CustomMessageBoxWindow.MessageBoxIcon.Collapsed);
            return;
        }

        try
        {
            var executablePath = GetExecutablePathFromDisplayIcon(displayIcon);
            // The working directory is the executable's own folder, so the program starts in its
            // install location.
            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty,
            };

            // Disposing the Process object releases only its handle; the launched program keeps
            // running. Process.Start can return null with shell execute, and a using declaration
            // accepts null.
            using var _ = Process.Start(startInfo);

            TrackEvent(
                "AcsStartedSuccessfully",
                new TelemetryProperties
                {
                    { TelemetryProperty.AcsInstalledVersion, _acsQuery.GetInstalledVersion()?.ToString() ?? string.Empty }
                });
        }
        catch (Exception ex)
        {
            _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.AcsUserControl, "AcsLaunchFailed", ex);
            UIManager.MessageBox(
                ex.Message,
                _translation.Common.Error,
                icon: CustomMessageBoxWindow.MessageBoxIcon.Collapsed);
        }
    }

    /// <summary>
    /// Resolves an executable path from a DisplayIcon registry value, which can contain an icon-index suffix,
    /// either quoted or carried over verbatim from the installer.
    /// </summary>
    /// <param name="displayIcon">The DisplayIcon value as read from the registry.</param>
    /// <returns>The bare executable path, with any icon index and surrounding quotes stripped.</returns>
    static string GetExecutablePathFromDisplayIcon(string displayIcon)
    {
        // For "C:\Program Files\App\ACS.exe",0 the trailing ",0" parses as an integer and is cut,
        // then the quotes are stripped, giving C:\Program Files\App\ACS.exe. A comma inside the
        // path, as in C:\A,B\ACS.exe, is kept because "B\ACS.exe" does not parse.
        var executablePath = displayIcon.Trim();

        // Strip the optional icon index, for example "C:\Program Files\App\ACS.exe,0".
        var indexSeparator = executablePath.LastIndexOf(',');
        // NumberStyles.Integer also accepts a sign, so a negative resource index such as ",-101"
        // is stripped too.
        if (indexSeparator >= 0 &&
            int.TryParse(executablePath[(indexSeparator + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            executablePath = executablePath[..indexSeparator].Trim();
        }

        // Quotes are stripped after the index is removed, so a quoted path followed by an index
        // loses both.
        return executablePath.Trim('"');
    }

    void OpenReleaseNotes()
    {
        var installedVersion = _acsQuery.GetInstalledVersion();
        var proPathSelected = _acsQuery.IsProPathSelected();
        // Same Pro rule as in DetermineUIStates.
        var relNoteUrl = installedVersion > new Version(6, 0) || proPathSelected ? AcsProReleaseNotesUrl : Acs5ReleaseNotesUrl;
        NetworkUtils.OpenUrl(relNoteUrl);
    }

    string GetAcsTrackName()
    {
        var proPathSelected = _acsQuery.IsProPathSelected();
        var installedVersion = _acsQuery.GetInstalledVersion();

        return installedVersion > new Version(6, 0) || proPathSelected ? _translation.Acs.AcsProName : _translation.Acs.Acs5Name;
    }

    /// <summary>
    /// Cancels the current download operation.
    /// </summary>
    void CancelDownload()
    {
        try
        {
            // The catch covers a Cancel made after Dispose has disposed the source.
            if (!_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }
        }
        catch (ObjectDisposedException)
        {
            // Ignore — already disposed.
        }
    }

    /// <summary>
    /// Handles network availability changes and triggers a UI update.
    /// </summary>
    private async void OnNetworkAvailabilityChanged(object? sender, bool isAvailable)
    {
        if (_disposed)
        {
            return;
        }

        // This is an async void handler, so an exception escaping it would be raised on the
        // synchronization context. Everything is therefore caught and logged.
        try
        {
            await RefreshDataAsync();
        }
        catch (Exception ex)
        {
            Log.Error($"Unhandled exception in OnNetworkAvailabilityChanged: {ex}");
        }
    }

    /// <summary>
    /// Refreshes the ACS state after the landing page closes.
    /// </summary>
    private async void OnLandingPageClosed(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        // Same async void handling as OnNetworkAvailabilityChanged.
        try
        {
            await RefreshDataAsync();
        }
        catch (Exception ex)
        {
            Log.Error($"Unhandled exception in OnLandingPageClosed: {ex}");
        }
    }

    void ReportApiUnavailable(ApiFailureInfo? failure)
    {
        // One event per instance. Legacy and Pro failures in the same refresh, and all later
        // refreshes, send nothing more.
        if (Interlocked.CompareExchange(ref _hasReportedApiUnavailable, 1, 0) != 0)
        {
            return;
        }

        var properties = new TelemetryProperties
        {
            { TelemetryProperty.Message, ApiUrl }
        };

        if (failure is not null)
        {
            properties.Add(TelemetryProperty.ApiErrorType, failure.ErrorType);
            if (failure.StatusCode.HasValue)
            {
                properties.Add(TelemetryProperty.HttpStatusCode, failure.StatusCode.Value.ToString());
            }
            if (!string.IsNullOrEmpty(failure.Body))
            {
                // The body is sanitized before it goes into telemetry.
                properties.Add(TelemetryProperty.ApiErrorBody, TelemetrySanitizer.Sanitize(failure.Body));
            }
        }

        TrackEvent("AcsApiUnavailable", properties);
    }

    void TrackEvent(string eventName, TelemetryProperties? properties = null)
    {
        var record = _telemetryService.CreateTelemetryRecord(
            TelemetryCategory.AcsUserControl,
            eventName,
            properties);
        _telemetryService.SetTelemetryRecord(record);
    }

    void TrackExtractionFailure(string reason, string installerPath, string targetPath)
    {
        // Lengths are sent rather than paths, since the temp-based paths can contain the user
        // profile folder.
        TrackEvent(
            "AcsClientInstallerExtractionFailed",
            new TelemetryProperties
            {
                { TelemetryProperty.Message, reason },
                { TelemetryProperty.InstallerPathLength, installerPath.Length.ToString() },
                { TelemetryProperty.TargetPathLength, targetPath.Length.ToString() }
            });
    }

    /// <summary>
    /// Invokes the given action on the UI thread.
    /// Will also work if called from the background thread.
    /// </summary>
    /// <param name="action">The action to invoke on the UI thread.</param>
    static void InvokeOnUiThread(Action action)
    {
        // Without an application dispatcher, as in tests, the action runs inline on the caller's
        // thread.
        if (Application.Current?.Dispatcher is null)
        {
            action();
            return;
        }

        if (Application.Current.Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // Invoke is synchronous, so the background caller waits until the UI update has run.
            Application.Current.Dispatcher.Invoke(action);
        }
    }

    /// <summary>
    /// Property changed notification event.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Releases the resources used by the view model.
    /// </summary>
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Dispose pattern in C#: the presenter holds onto managed resources, so you should allow consumers to dispose of
    /// those object if needed, in case they are keeping a reference to this object alive.
    /// </summary>
    /// <param name="disposing">Pass true to clean up (managed) resources that this class is holding onto.</param>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        // Set before unsubscribing and disposing, so handlers and refreshes that check the flag
        // stop early.
        _disposed = true;

        if (disposing)
        {
            _connectivityService.InternetAvailabilityChanged -= OnNetworkAvailabilityChanged;
            _popupService.LandingPageClosed -= OnLandingPageClosed;
            // A CancelDownload after this point hits the ObjectDisposedException that it catches.
            _cancellationTokenSource?.Dispose();
            _refreshGate.Dispose();
        }
    }
}
