/*
 * Runs the firmware update panel for a built-in network switch. It reads the installed version
 * from the switch and looks up the latest published version and its download link, then compares
 * the two. It lets the user download the image to the Downloads folder, install it after logging
 * in, and ask the switch to reboot. Switch monitor and connectivity events re-run the version
 * fetches; EvaluateFirmwareUpdateState then picks a FirmwareUpdateState, and UpdateFirmwareUI maps
 * that state to button text, command and visibility. InitializeAsync must run after construction
 * to fill in both versions, and Dispose unhooks the events and cancels any running download.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils;
using ZalroRia.SwitchUtils.ApiCommands;
using ZalroRia.Telemetry;
using ZalroRia.Utils;

namespace ZalroRia.ViewModels
{
    public class SwitchFirmwareViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly Translations translation = AppInfo.Translation;
        private readonly SwitchMonitor _switchMonitor;
        private readonly ApiCommandExecutor _apiCommandExecutor;
        private readonly IFileDownloadService _fileDownloader;
        private readonly TokenManager _tokenManager;
        private readonly SwitchAuthenticator _switchAuthenticator;
        private readonly ITelemetryService _telemetryService;
        private readonly INetworkConnectivityService _connectivityService;
        /// <summary>
        /// Factory for the login control; the login coordinator built in the constructor uses it.
        /// </summary>
        private readonly Func<Controls.SwitchLoginUserControl> _createLoginControl;
        /// <summary>
        /// Built in the constructor; its show and hide login events are re-raised as this view
        /// model's own events.
        /// </summary>
        private readonly SwitchLoginCoordinator _loginCoordinator;
        /// <summary>
        /// Shared install flag that the UpdateState setter keeps equal to IsInstalling on every
        /// state change.
        /// </summary>
        private readonly SwitchInstallState _installState;

        /// <summary>
        /// Replaced at the start of each download and cancelled by CancelDownload and Dispose; null
        /// until the first download.
        /// </summary>
        private CancellationTokenSource? _downloadCts;
        /// <summary>
        /// Starts as Idle, the first enum value, so a new instance begins idle until
        /// EvaluateFirmwareUpdateState runs.
        /// </summary>
        private FirmwareUpdateState _updateState;
        private string? _switchHeaderText;
        /// <summary>
        /// Holds the version read from the switch, the literal "N/A" when the switch returned
        /// nothing, or the translated NotAvailable text when the switch is offline.
        /// </summary>
        private string? _localFirmwareVersion;
        private string? _installedFirmwareText;
        private string? _remoteFirmwareVersion;
        /// <summary>
        /// Download link, set only after IsValidHttpsDownloadLink accepts it; null when the
        /// published lookup fails.
        /// </summary>
        private string? _remoteFirmwarePath;
        private string? _availableFirmwareText;
        private string? _downloadOrInstallButtonContent;
        private ICommand? _downloadOrInstallButtonCommand;
        private bool _isDownloadButtonVisible;
        private bool _isPrimaryButtonDefault;
        private bool _openSwitchWebInterfaceIsDefault;
        private string? _openSwitchInterfaceButtonContent;
        private bool _showOpenWebInterfaceButton;
        private string? _switchReleaseNoteTitle;
        private bool _isNewerVersionAvailable;
        private string? _releaseNotesUrl;
        private bool _isReleaseNotesVisible;
        /// <summary>
        /// Fraction reported by the downloader on a 0 to 100 scale; EvaluateFirmwareUpdateState
        /// reads it to rebuild the state after switch events.
        /// </summary>
        private double _downloadProgress;
        /// <summary>
        /// Set when a download starts, read by InstallFirmwareAsync, and deleted by
        /// CleanupAndResetUpdateArtefacts.
        /// </summary>
        private string? _downloadedFirmwarePath;
        /// <summary>
        /// True while the browser launch and its 500 ms hold are in progress, which keeps
        /// OpenWebInterfaceCommand disabled.
        /// </summary>
        private bool _isOpeningWebInterface;
        private bool _isSubnetMismatch;
        private bool _isInternetAvailable;
        /// <summary>
        /// Kept as an int so Interlocked.CompareExchange can flip it from 0 to 1 exactly once, so
        /// the installed version telemetry is sent once per instance.
        /// </summary>
        private int _hasReportedInstalledVersion;
        /// <summary>
        /// Passed to both published-version lookup commands in FetchRemoteFirmwareVersionAsync.
        /// </summary>
        private const string PubToolApiToken = "YOUR_PUBTOOL_API_TOKEN";

        /// <summary>
        /// Normal path is Idle, Downloading, DownloadCompleted, Installing, Rebooting; a cancelled
        /// or failed download returns to Idle, while a missing file, an exception or a rejected
        /// reboot during install leads to Error.
        /// </summary>
        public enum FirmwareUpdateState
        {
            Idle,
            Downloading,
            DownloadCompleted,
            Installing,
            Rebooting,
            Error
        }

        /// <summary>
        /// The setter acts only on a real change. It first updates the shared install flag, then
        /// notifies, then calls UpdateFirmwareUI, so assigning the current state again does not
        /// refresh the buttons.
        /// </summary>
        public FirmwareUpdateState UpdateState
        {
            get => _updateState;
            private set
            {
                if (_updateState != value)
                {
                    _updateState = value;
                    _installState.IsInstalling = IsInstalling;
                    OnPropertyChanged(nameof(UpdateState));
                    OnPropertyChanged(nameof(IsDownloading));
                    OnPropertyChanged(nameof(IsInstalling));
                    UpdateFirmwareUI();
                }
            }
        }

        public string? SwitchHeaderText
        {
            get => _switchHeaderText;
            private set
            {
                _switchHeaderText = value;
                OnPropertyChanged(nameof(SwitchHeaderText));
            }
        }

        /// <summary>
        /// A subnet mismatch wins over an expired discovery; with neither condition the text is
        /// empty.
        /// </summary>
        public string RetryStatusText
        {
            get
            {
                if (_switchMonitor.IsSubnetMismatch)
                    return translation.UpdateControls.WrongSubnet;
                if (_switchMonitor.IsDetectionExpired)
                    return translation.SwitchDashBoard.DiscoveryExpired;
                return string.Empty;
            }
        }

        public string? LocalFirmwareVersion
        {
            get => _localFirmwareVersion;
            private set
            {
                _localFirmwareVersion = value;
                OnPropertyChanged(nameof(LocalFirmwareVersion));
            }
        }

        public string? InstalledFirmwareText
        {
            get => _installedFirmwareText;
            private set
            {
                _installedFirmwareText = value;
                OnPropertyChanged(nameof(InstalledFirmwareText));
            }
        }

        public string? RemoteFirmwareVersion
        {
            get => _remoteFirmwareVersion;
            private set
            {
                _remoteFirmwareVersion = value;
                OnPropertyChanged(nameof(RemoteFirmwareVersion));
            }
        }

        public string? RemoteFirmwarePath
        {
            get => _remoteFirmwarePath;
            private set
            {
                _remoteFirmwarePath = value;
                OnPropertyChanged(nameof(RemoteFirmwarePath));
            }
        }

        public string? AvailableFirmwareText
        {
            get => _availableFirmwareText;
            private set
            {
                _availableFirmwareText = value;
                OnPropertyChanged(nameof(AvailableFirmwareText));
            }
        }

        public string? DownloadOrInstallButtonContent
        {
            get => _downloadOrInstallButtonContent;
            private set
            {
                _downloadOrInstallButtonContent = value;
                OnPropertyChanged(nameof(DownloadOrInstallButtonContent));
            }
        }

        public ICommand? DownloadOrInstallButtonCommand
        {
            get => _downloadOrInstallButtonCommand;
            private set
            {
                _downloadOrInstallButtonCommand = value;
                OnPropertyChanged(nameof(DownloadOrInstallButtonCommand));
            }
        }

        public bool IsDownloadButtonVisible
        {
            get => _isDownloadButtonVisible;
            private set
            {
                _isDownloadButtonVisible = value;
                OnPropertyChanged(nameof(IsDownloadButtonVisible));
            }
        }

        public bool IsPrimaryButtonDefault
        {
            get => _isPrimaryButtonDefault;
            private set
            {
                _isPrimaryButtonDefault = value;
                OnPropertyChanged(nameof(IsPrimaryButtonDefault));
            }
        }

        public bool OpenSwitchWebInterfaceIsDefault
        {
            get => _openSwitchWebInterfaceIsDefault;
            private set
            {
                _openSwitchWebInterfaceIsDefault = value;
                OnPropertyChanged(nameof(OpenSwitchWebInterfaceIsDefault));
            }
        }

        public string? OpenSwitchInterfaceButtonContent
        {
            get => _openSwitchInterfaceButtonContent;
            private set
            {
                _openSwitchInterfaceButtonContent = value;
                OnPropertyChanged(nameof(OpenSwitchInterfaceButtonContent));
            }
        }

        public bool ShowOpenWebInterfaceButton
        {
            get => _showOpenWebInterfaceButton;
            private set
            {
                _showOpenWebInterfaceButton = value;
                OnPropertyChanged(nameof(ShowOpenWebInterfaceButton));
            }
        }

        public bool IsNewerVersionAvailable
        {
            get => _isNewerVersionAvailable;
            private set
            {
                _isNewerVersionAvailable = value;
                OnPropertyChanged(nameof(IsNewerVersionAvailable));
            }
        }

        public string? SwitchReleaseNoteTitle
        {
            get => _switchReleaseNoteTitle;
            private set
            {
                _switchReleaseNoteTitle = value;
                OnPropertyChanged(nameof(SwitchReleaseNoteTitle));
            }
        }

        public string? ReleaseNotesUrl
        {
            get => _releaseNotesUrl;
            private set
            {
                _releaseNotesUrl = value;
                OnPropertyChanged(nameof(ReleaseNotesUrl));
            }
        }

        public bool IsReleaseNotesVisible
        {
            get => _isReleaseNotesVisible;
            private set
            {
                _isReleaseNotesVisible = value;
                OnPropertyChanged(nameof(IsReleaseNotesVisible));
            }
        }

        public double DownloadProgress
        {
            get => _downloadProgress;
            set
            {
                _downloadProgress = value;
                OnPropertyChanged(nameof(DownloadProgress));
            }
        }

        /// <summary>
        /// Public setter that raises PropertyChanged only when the path actually changes.
        /// </summary>
        public string? DownloadedFirmwarePath
        {
            get => _downloadedFirmwarePath;
            set
            {
                if (_downloadedFirmwarePath != value)
                {
                    _downloadedFirmwarePath = value;
                    OnPropertyChanged(nameof(DownloadedFirmwarePath));
                }
            }
        }

        /// <summary>
        /// A change re-runs UpdateFirmwareUI, whose version check shows the NoInternet text and
        /// offers no download while this is false.
        /// </summary>
        public bool IsInternetAvailable
        {
            get => _isInternetAvailable;
            private set
            {
                if (_isInternetAvailable != value)
                {
                    _isInternetAvailable = value;
                    OnPropertyChanged(nameof(IsInternetAvailable));
                    UpdateFirmwareUI();
                }
            }
        }

        /// <summary>
        /// Local copy of the monitor flag taken in FetchInstalledFirmwareVersionAsync; it also
        /// notifies ShowRetrySwitchButton, which reads the monitor directly.
        /// </summary>
        public bool IsSubnetMismatch
        {
            get => _isSubnetMismatch;
            private set
            {
                if (_isSubnetMismatch != value)
                {
                    _isSubnetMismatch = value;
                    OnPropertyChanged(nameof(IsSubnetMismatch));
                    OnPropertyChanged(nameof(ShowRetrySwitchButton));
                }
            }
        }

        public string RestartDiscoveryText => translation.SwitchControl.RestartDiscovery;
        public string ShowMoreDetailsText => translation.SwitchControl.ShowMoreDetails;
        public bool IsDownloading => UpdateState == FirmwareUpdateState.Downloading;
        /// <summary>
        /// Rebooting also counts as installing, so the shared install flag stays true until the
        /// state leaves Rebooting.
        /// </summary>
        public bool IsInstalling => UpdateState == FirmwareUpdateState.Installing || UpdateState == FirmwareUpdateState.Rebooting;
        public bool ShowRetrySwitchButton => _switchMonitor.IsDetectionExpired || _switchMonitor.IsSubnetMismatch;
        /// <summary>
        /// True only while the switch is offline and none of expired detection, subnet mismatch or
        /// monitor reboot applies, and no install or reboot is under way here.
        /// </summary>
        public bool IsDiscovering => !_switchMonitor.IsOnline
            && !_switchMonitor.IsDetectionExpired
            && !_switchMonitor.IsSubnetMismatch
            && !_switchMonitor.IsRebooting
            && UpdateState is not (FirmwareUpdateState.Installing or FirmwareUpdateState.Rebooting);

        public ICommand DownloadFirmwareCommand { get; }
        public ICommand InstallFirmwareCommand { get; }
        public ICommand OpenWebInterfaceCommand { get; }
        public ICommand ViewReleaseNotesCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand RetrySwitchConnectionCommand { get; }
        public ICommand OpenSubnetHelpCommand { get; }

        /// <summary>
        /// Each dependency is null-checked and throws ArgumentNullException, so a missing service
        /// fails at construction rather than at first use.
        /// </summary>
        public SwitchFirmwareViewModel(
            SwitchMonitor switchMonitor,
            ApiCommandExecutor apiCommandExecutor,
            IFileDownloadService fileDownloader,
            TokenManager tokenManager,
            SwitchAuthenticator switchAuthenticator,
            ITelemetryService telemetryService,
            INetworkConnectivityService connectivityService,
            SwitchInstallState installState,
            Func<SwitchLoginUserControl> createLoginControl)
        {
            _switchMonitor = switchMonitor ?? throw new ArgumentNullException(nameof(switchMonitor));
            _apiCommandExecutor = apiCommandExecutor ?? throw new ArgumentNullException(nameof(apiCommandExecutor));
            _fileDownloader = fileDownloader ?? throw new ArgumentNullException(nameof(fileDownloader));
            _tokenManager = tokenManager ?? throw new ArgumentNullException(nameof(tokenManager));
            _switchAuthenticator = switchAuthenticator ?? throw new ArgumentNullException(nameof(switchAuthenticator));
            _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
            _connectivityService = connectivityService ?? throw new ArgumentNullException(nameof(connectivityService));
            _installState = installState ?? throw new ArgumentNullException(nameof(installState));
            _createLoginControl = createLoginControl ?? throw new ArgumentNullException(nameof(createLoginControl));
            // The coordinator shares the same control factory and monitor; the class name is
            // passed as its third argument.
            _loginCoordinator = new SwitchLoginCoordinator(_createLoginControl, _switchMonitor, nameof(SwitchFirmwareViewModel));
            // The lambdas read this class's events at raise time, so handlers subscribed after
            // construction still receive the forwarded calls.
            _loginCoordinator.ShowLoginRequested += (s, e) => ShowLoginRequested?.Invoke(s, e);
            _loginCoordinator.HideLoginRequested += (s, e) => HideLoginRequested?.Invoke(s, e);

            // Fixed header, label and button texts are set before any event is hooked up.
            SwitchHeaderText = translation.SwitchControl.BuiltInSwitch;
            InstalledFirmwareText = translation.UpdateControls.Version.TrimEnd();
            SwitchReleaseNoteTitle = translation.UpdateControls.ReadReleaseNotes;
            OpenSwitchInterfaceButtonContent = translation.SwitchControl.OpenSwitchConfig;

            _switchMonitor.SwitchStateChanged += OnSwitchStateChangedAsync;
            _connectivityService.InternetAvailabilityChanged += NetworkAvailabilityChangedAsync;
            // A true value here runs UpdateFirmwareUI at once; with no remote version known yet,
            // it only sets the InfoNotAvailable status text.
            IsInternetAvailable = _connectivityService.IsInternetAvailable;

            OpenWebInterfaceCommand = new RelayCommand(ExecuteOpenWebInterface, CanExecuteOpenWebInterface);
            ViewReleaseNotesCommand = new RelayCommand(ExecuteViewReleaseNotes, () => IsInternetAvailable);
            // The null-forgiving path is guarded by CanExecuteDownloadFirmware, which requires a
            // non-blank RemoteFirmwarePath.
            DownloadFirmwareCommand = new RelayCommand(async () => await DownloadFirmwareAsync(RemoteFirmwarePath!), CanExecuteDownloadFirmware);
            InstallFirmwareCommand = new RelayCommand(async () => await InstallFirmwareAsync(), CanExecuteInstallFirmware);
            CancelCommand = new RelayCommand(CancelDownload, CanExecuteCancelDownload);
            RetrySwitchConnectionCommand = new RelayCommand(RetrySwitchConnection);
            OpenSubnetHelpCommand = new RelayCommand(OpenWrongSubnetPopup);
        }

        /// <summary>
        /// Both fetches must finish before evaluating, because UpdateFirmwareUI compares the
        /// installed version against the remote one.
        /// </summary>
        public async Task InitializeAsync()
        {
            await FetchInstalledFirmwareVersionAsync();
            await FetchRemoteFirmwareVersionAsync();
            EvaluateFirmwareUpdateState();
            UpdateFirmwareUI();
        }

        /// <summary>
        /// Cancel sits in its own try because it can throw from registered cancellation callbacks,
        /// and Dispose must still unhook the monitor, connectivity and login handlers.
        /// </summary>
        public void Dispose()
        {
            try { _downloadCts?.Cancel(); } catch { }
            _downloadCts?.Dispose();
            _switchMonitor.SwitchStateChanged -= OnSwitchStateChangedAsync;
            _connectivityService.InternetAvailabilityChanged -= NetworkAvailabilityChangedAsync;
            _loginCoordinator.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Single write path for the state, so every change goes through the UpdateState setter and
        /// its UI refresh.
        /// </summary>
        private void SetFirmwareUpdateState(FirmwareUpdateState newState) => UpdateState = newState;

        /// <summary>
        /// Runs as async void from the monitor event, so every exception is caught and logged here.
        /// The version fetch may finish off the UI thread, so evaluation and the UI update are sent
        /// to the dispatcher when the current thread has no access.
        /// </summary>
        private async void OnSwitchStateChangedAsync(object sender, System.EventArgs e)
        {
            try
            {
                await FetchInstalledFirmwareVersionAsync();
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    EvaluateFirmwareUpdateState();
                    UpdateFirmwareUI();
                }
                else
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        EvaluateFirmwareUpdateState();
                        UpdateFirmwareUI();
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error in OnSwitchStateChangedAsync: {ex.Message}");
            }
        }

        /// <summary>
        /// The remote fetch uses ConfigureAwait(false), so its continuation may run on a pool
        /// thread; that is why the final UpdateFirmwareUI call is sent to the dispatcher again.
        /// </summary>
        private async void NetworkAvailabilityChangedAsync(object? sender, bool isInternetAvailable)
        {
            try
            {
                await Application.Current.Dispatcher.InvokeAsync(() => IsInternetAvailable = isInternetAvailable);
                await FetchRemoteFirmwareVersionAsync().ConfigureAwait(false);
                await Application.Current.Dispatcher.InvokeAsync(() => UpdateFirmwareUI());
            }
            catch (Exception ex)
            {
                Log.Error($"Error in NetworkAvailabilityChangedAsync: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebooting wins whenever the monitor reports a reboot, even over an Installing state set
        /// by InstallFirmwareAsync.
        /// </summary>
        private void EvaluateFirmwareUpdateState()
        {
            if (_switchMonitor.IsRebooting)
            {
                SetFirmwareUpdateState(FirmwareUpdateState.Rebooting);
                return;
            }
            // Installing and Downloading are not overwritten by switch state events; their tasks
            // set the outcome. Rebooting is held only while the monitor reports a reboot, and
            // Error is left on the next switch event; after that the state falls back to one
            // derived from DownloadProgress.
            if (UpdateState is FirmwareUpdateState.Installing or FirmwareUpdateState.Downloading)
                return;
            // Examples: progress 42.5 gives Downloading, exactly 100 gives DownloadCompleted, and
            // the 0 left by cleanup gives Idle.
            if (DownloadProgress > 0 && DownloadProgress < 100)
                SetFirmwareUpdateState(FirmwareUpdateState.Downloading);
            else if (DownloadProgress == 100)
                SetFirmwareUpdateState(FirmwareUpdateState.DownloadCompleted);
            else
                SetFirmwareUpdateState(FirmwareUpdateState.Idle);
        }

        /// <summary>
        /// CheckIfNewFirmwareAvailable runs first and sets AvailableFirmwareText as a side effect;
        /// the Downloading, DownloadCompleted, Installing and Rebooting cases then overwrite that
        /// text, so this order decides what the label shows.
        /// </summary>
        private void UpdateFirmwareUI()
        {
            bool newerAvailable = CheckIfNewFirmwareAvailable();
            IsNewerVersionAvailable = newerAvailable;
            // Release notes appear only for a newer version with a known URL.
            IsReleaseNotesVisible = newerAvailable && !string.IsNullOrEmpty(ReleaseNotesUrl);
            // Only blank counts as missing; "N/A" and the NotAvailable text count as version info
            // here.
            bool hasVersionInfo = !string.IsNullOrWhiteSpace(LocalFirmwareVersion);

            switch (UpdateState)
            {
                // A download is offered only when a newer version exists and a local version is
                // known; otherwise the web interface button becomes the default.
                case FirmwareUpdateState.Idle:
                    ShowOpenWebInterfaceButton = true;
                    if (newerAvailable && hasVersionInfo)
                    {
                        DownloadOrInstallButtonContent = translation.UpdateControls.Download;
                        DownloadOrInstallButtonCommand = DownloadFirmwareCommand;
                        IsDownloadButtonVisible = true;
                        IsPrimaryButtonDefault = true;
                        OpenSwitchWebInterfaceIsDefault = false;
                    }
                    else
                    {
                        // Content and command keep their previous values here; only the visibility
                        // flag hides the button.
                        OpenSwitchWebInterfaceIsDefault = true;
                        IsDownloadButtonVisible = false;
                    }
                    break;
                // While downloading, the primary button turns into Cancel and the web interface
                // button is hidden.
                case FirmwareUpdateState.Downloading:
                    AvailableFirmwareText = translation.SwitchControl.DownloadingFirmware;
                    DownloadOrInstallButtonContent = translation.Common.Cancel;
                    DownloadOrInstallButtonCommand = CancelCommand;
                    IsDownloadButtonVisible = true;
                    IsPrimaryButtonDefault = false;
                    ShowOpenWebInterfaceButton = false;
                    break;
                // Switches the primary button to install the downloaded file.
                case FirmwareUpdateState.DownloadCompleted:
                    AvailableFirmwareText = translation.UpdateControls.UpdateReady;
                    DownloadOrInstallButtonContent = translation.UpdateControls.Update;
                    DownloadOrInstallButtonCommand = InstallFirmwareCommand;
                    IsDownloadButtonVisible = true;
                    IsPrimaryButtonDefault = true;
                    break;
                // No command is assigned during install; the button is hidden and its text
                // cleared.
                case FirmwareUpdateState.Installing:
                    AvailableFirmwareText = translation.UpdateControls.Updating;
                    DownloadOrInstallButtonContent = string.Empty;
                    IsDownloadButtonVisible = false;
                    break;
                case FirmwareUpdateState.Rebooting:
                    AvailableFirmwareText = translation.SwitchDashBoard.Reboot;
                    DownloadOrInstallButtonContent = string.Empty;
                    IsDownloadButtonVisible = false;
                    break;
                // Only the text and visibility change; the command assigned in an earlier state
                // stays in place.
                case FirmwareUpdateState.Error:
                    DownloadOrInstallButtonContent = translation.Common.Retry;
                    IsDownloadButtonVisible = true;
                    break;
            }

            // ShowRetrySwitchButton, IsDiscovering and RetryStatusText have no setters and read
            // the monitor directly, so they are raised here on every refresh.
            OnPropertyChanged(nameof(DownloadOrInstallButtonContent));
            OnPropertyChanged(nameof(DownloadOrInstallButtonCommand));
            OnPropertyChanged(nameof(IsDownloadButtonVisible));
            OnPropertyChanged(nameof(ShowRetrySwitchButton));
            OnPropertyChanged(nameof(IsDiscovering));
            OnPropertyChanged(nameof(RetryStatusText));

            (DownloadFirmwareCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (InstallFirmwareCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ViewReleaseNotesCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (OpenWebInterfaceCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CancelCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (RetrySwitchConnectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Ends in one of three ways: a subnet mismatch clears the label, an offline switch shows
        /// NotAvailable, and an online switch is queried for its version.
        /// </summary>
        private async Task FetchInstalledFirmwareVersionAsync()
        {
            // Copied before the early return, so the retry button notification fires even on the
            // mismatch path.
            IsSubnetMismatch = _switchMonitor.IsSubnetMismatch;
            if (IsSubnetMismatch)
            {
                // On a mismatch LocalFirmwareVersion keeps its previous value; only the label is
                // blanked.
                InstalledFirmwareText = string.Empty;
                return;
            }
            if (!_switchMonitor.IsOnline)
            {
                InstalledFirmwareText = translation.UpdateControls.Version.TrimEnd();
                LocalFirmwareVersion = translation.SwitchDashBoard.NotAvailable;
                return;
            }
            // Uses the switch address and protocol currently reported by the monitor.
            var versionCommand = new GetFirmwareVersionCommand(_switchMonitor.GetIpAddress(), _switchMonitor.GetProtocol());
            var versionInfo = await _apiCommandExecutor.ExecuteCommandAsync<FirmwareVersionInfo[]>(versionCommand);
            // Only the first entry is used. A null or empty reply gives "N/A", which later fails
            // Version.TryParse; against "2.1.0" the ordinal compare sees 'N' above '2', so no
            // update is offered.
            LocalFirmwareVersion = versionInfo != null && versionInfo.Length > 0 ? versionInfo[0].version : "N/A";
            // The version is reported at most once per instance, even if several switch events
            // overlap.
            if (versionInfo != null && versionInfo.Length > 0
                && Interlocked.CompareExchange(ref _hasReportedInstalledVersion, 1, 0) == 0)
            {
                TelemetryRecord installFwRecord = _telemetryService.CreateTelemetryRecord(
                    TelemetryCategory.SwitchFirmwareViewModel,
                    "InstalledSwitchFirmware",
                    new TelemetryProperties { { TelemetryProperty.Message, $"Installed switch firmware: {LocalFirmwareVersion}" } }
                );
                _telemetryService.SetTelemetryRecord(installFwRecord);
            }
        }

        /// <summary>
        /// Makes two calls in sequence, the published version and then its download link; any
        /// failure, an invalid link or an exception clears all remote info.
        /// </summary>
        private async Task FetchRemoteFirmwareVersionAsync()
        {
            try
            {
                string piaId = NvrModel.PiaId.ToString();
                var latestInfoCommand = new GetPublishedSwitchVersionCommand(piaId, PubToolApiToken);
                var remoteInfo = await _apiCommandExecutor.ExecuteCommandAsync<SwitchVersionInfo?>(latestInfoCommand);
                // A null reply or an Id of zero or less is treated as no published version.
                if (remoteInfo == null || remoteInfo.Id <= 0)
                {
                    ClearRemoteFirmwareInfo();
                    return;
                }

                var linkCommand = new GetPublishedFirmwareDownloadLinkCommand(remoteInfo.Id, piaId, PubToolApiToken);
                var linkInfo = await _apiCommandExecutor.ExecuteCommandAsync<FirmwareDownloadLinkInfo?>(linkCommand);
                // The link must pass the HTTPS host check before any remote field is set.
                if (!IsValidHttpsDownloadLink(linkInfo?.Link))
                {
                    ClearRemoteFirmwareInfo();
                    return;
                }

                // Version, path and release notes URL are written together, so they always come
                // from the same published entry.
                RemoteFirmwareVersion = remoteInfo.Version;
                RemoteFirmwarePath = linkInfo!.Link;
                ReleaseNotesUrl = remoteInfo.ReleaseNotesPath;
            }
            catch (Exception)
            {
                // Exceptions are swallowed here; the cleared fields make the UI show
                // InfoNotAvailable.
                ClearRemoteFirmwareInfo();
            }
        }

        /// <summary>
        /// The NotAvailable text written here is the value CheckIfNewFirmwareAvailable tests to
        /// detect missing remote info.
        /// </summary>
        private void ClearRemoteFirmwareInfo()
        {
            RemoteFirmwareVersion = translation.SwitchDashBoard.NotAvailable;
            RemoteFirmwarePath = null;
            ReleaseNotesUrl = null;
        }

        /// <summary>
        /// Accepts only an absolute HTTPS URI whose host is the fixed domain or one of its
        /// subdomains. A host that merely ends with the domain text, without a dot before it, fails
        /// the EndsWith check.
        /// </summary>
        private static bool IsValidHttpsDownloadLink(string? link)
        {
            if (string.IsNullOrWhiteSpace(link))
                return false;
            if (!Uri.TryCreate(link, UriKind.Absolute, out Uri? uri))
                return false;
            if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return false;
            return uri.Host.Equals("vendor.example", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets Downloading first so the UI shows Cancel. It then picks the target path, deletes
        /// any earlier file at that path, creates a fresh token source and starts the download.
        /// </summary>
        private async Task DownloadFirmwareAsync(string firmwareDownloadUrl)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                SetFirmwareUpdateState(FirmwareUpdateState.Downloading);
                DownloadedFirmwarePath = GetDestinationFilePath();
                // Removes a leftover file from an earlier attempt at the same version path and
                // resets progress to 0.
                CleanupAndResetUpdateArtefacts();
                _downloadCts = new CancellationTokenSource();
                // Progress<T> captures the synchronization context when it is created, so reports
                // reach DownloadProgress on that context.
                var progress = new Progress<double>(p => DownloadProgress = p);
                await _fileDownloader.DownloadFileAsync(firmwareDownloadUrl, DownloadedFirmwarePath, progress, _downloadCts.Token);
                // DownloadProgress is left at its last reported value, ideally 100.
                SetFirmwareUpdateState(FirmwareUpdateState.DownloadCompleted);
                TelemetryRecord rec = _telemetryService.CreateTelemetryRecord(
                    TelemetryCategory.SwitchFirmwareViewModel,
                    "SwitchFirmwareDownloadSuccess",
                    new TelemetryProperties { { TelemetryProperty.ElapsedTime, sw.Elapsed.ToString("c") } }
                );
                _telemetryService.SetTelemetryRecord(rec);
            }
            catch (OperationCanceledException)
            {
                // A cancelled download deletes the partial file and returns to Idle without
                // showing a message.
                CleanupAndResetUpdateArtefacts();
                SetFirmwareUpdateState(FirmwareUpdateState.Idle);
            }
            catch (Exception ex)
            {
                // Any other failure shows the error, deletes the partial file, returns to Idle,
                // then logs and sends telemetry.
                UIManager.MessageBox($"{translation.UpdateControls.DownloadFailed}: {ex.Message}", translation.Common.Error);
                CleanupAndResetUpdateArtefacts();
                SetFirmwareUpdateState(FirmwareUpdateState.Idle);
                Log.Error($"Error downloading firmware: {ex.Message}");
                _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.SwitchFirmwareViewModel, "SwitchFirmwareDownloadFailed", ex);
            }
            finally
            {
                sw.Stop();
            }
        }

        /// <summary>
        /// Deletion errors are logged and sent as telemetry, never rethrown. The progress reset in
        /// finally always runs, so a later EvaluateFirmwareUpdateState sees 0 and picks Idle.
        /// </summary>
        private void CleanupAndResetUpdateArtefacts()
        {
            try
            {
                if (!string.IsNullOrEmpty(DownloadedFirmwarePath) && File.Exists(DownloadedFirmwarePath))
                    File.Delete(DownloadedFirmwarePath);
            }
            catch (Exception ex)
            {
                Log.Error($"Error cleaning up download file: {ex.Message}");
                _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.SwitchFirmwareViewModel, "CleanupSwitchFilesFailed", ex);
            }
            finally
            {
                DownloadProgress = 0;
            }
        }

        /// <summary>
        /// In order: log in if needed, get a token, check the downloaded file, send it to the
        /// switch, then ask for a reboot. Every path that reaches the try block deletes the
        /// downloaded file at the end.
        /// </summary>
        private async Task InstallFirmwareAsync()
        {
            // A cancelled or failed login returns with the state unchanged.
            if (!_switchMonitor.IsAuthenticated)
            {
                string message = translation?.Login?.LoginDescriptionFirmware
                    ?? "Authentication required to install switch firmware.";
                bool loginSuccess = await _loginCoordinator.ShowLoginAsync(message);
                if (!loginSuccess)
                    return;
            }

            // Read after any login, so a token created by that login is used.
            string? authToken = _tokenManager.GetTokenAsStringTransient();
            if (string.IsNullOrEmpty(authToken))
            {
                UIManager.MessageBox(translation.Login.NoToken, translation.Common.Error);
                return;
            }

            Stopwatch sw = Stopwatch.StartNew();
            string targetIp = _switchMonitor.GetIpAddress();
            string protocol = _switchMonitor.GetProtocol();

            // A missing file returns before the try, so the Error state is set and cleanup does
            // not run.
            if (string.IsNullOrWhiteSpace(DownloadedFirmwarePath) || !File.Exists(DownloadedFirmwarePath))
            {
                UIManager.MessageBox(
                    $"{translation.UpdateControls.InstallationFailed}: Downloaded firmware file is missing.",
                    translation.Common.Error);
                DownloadProgress = 0;
                SetFirmwareUpdateState(FirmwareUpdateState.Error);
                Log.Error($"Firmware installation aborted. Detail: Downloaded firmware file is missing. Path: {DownloadedFirmwarePath}");
                return;
            }

            try
            {
                // Installing is set before the command, which hides the primary button while the
                // upload runs.
                SetFirmwareUpdateState(FirmwareUpdateState.Installing);
                DownloadProgress = 0;
                var installCommand = new InstallFirmwareCommand(targetIp, protocol, authToken!, DownloadedFirmwarePath);
                ApiCommandExecutionResult<bool> result =
                    await _apiCommandExecutor.ExecuteCommandWithDetailsAsync<bool>(installCommand);

                // Three outcomes: success with true means accepted, success with false means the
                // switch refused, and a failed result is a communication error carrying
                // ErrorMessage.
                if (result.IsSuccess && result.Value)
                {
                    Log.Info($"Firmware installation accepted by switch. Version: {RemoteFirmwareVersion}");
                    TelemetryRecord installSuccessRecord = _telemetryService.CreateTelemetryRecord(
                        TelemetryCategory.SwitchFirmwareViewModel,
                        "SwitchFirmwareInstallSuccess",
                        new TelemetryProperties { { TelemetryProperty.Message, $"Successfully installed switch firmware: {RemoteFirmwareVersion}" }, { TelemetryProperty.ElapsedTime, sw.Elapsed.ToString("c") } }
                    );
                    _telemetryService.SetTelemetryRecord(installSuccessRecord);

                    // Accepted reboot leads to Rebooting; a rejected reboot sets Error, even
                    // though the firmware was installed.
                    if (await _switchAuthenticator.RebootAsync(CancellationToken.None))
                    {
                        Log.Info("Reboot command accepted by switch.");
                        SetFirmwareUpdateState(FirmwareUpdateState.Rebooting);
                    }
                    else
                    {
                        Log.Warn("Firmware installed but the reboot command was rejected by the switch.");
                        SetFirmwareUpdateState(FirmwareUpdateState.Error);
                        UIManager.MessageBox(
                            "Installation succeeded, but reboot failed.",
                            translation.Common.Warning,
                            MessageBoxButton.OK,
                            CustomMessageBoxWindow.MessageBoxIcon.Warning);
                        TelemetryRecord rebootFailedRecord = _telemetryService.CreateTelemetryRecord(
                            TelemetryCategory.SwitchFirmwareViewModel,
                            "SwitchFirmwareRebootFailed",
                            new TelemetryProperties
                            {
                                { TelemetryProperty.Message, "Reboot command rejected by switch after successful firmware installation." },
                                { TelemetryProperty.SwitchUpdatedTo, RemoteFirmwareVersion! }
                            }
                        );
                        _telemetryService.SetTelemetryRecord(rebootFailedRecord);
                    }
                }
                else if (result.IsSuccess)
                {
                    UIManager.MessageBox(translation.UpdateControls.InstallationFailed, translation.Common.Error);
                    SetFirmwareUpdateState(FirmwareUpdateState.Idle);
                    Log.Warn($"Switch rejected firmware installation. Version: {RemoteFirmwareVersion}");
                    TelemetryRecord installFailedRecord = _telemetryService.CreateTelemetryRecord(
                        TelemetryCategory.SwitchFirmwareViewModel,
                        "SwitchFirmwareInstallFailed",
                        new TelemetryProperties { { TelemetryProperty.SwitchUpdatedTo, $"Switch rejected firmware installation. Version: {RemoteFirmwareVersion}" } }
                    );
                    _telemetryService.SetTelemetryRecord(installFailedRecord);
                }
                else
                {
                    string? detail = result.ErrorMessage;
                    UIManager.MessageBox(
                        $"{translation.UpdateControls.InstallationFailed}: {detail}",
                        translation.Common.Error);
                    SetFirmwareUpdateState(FirmwareUpdateState.Idle);
                    Log.Error($"Firmware installation failed due to communication error. Detail: {detail}");
                    TelemetryRecord installFailedRecord = _telemetryService.CreateTelemetryRecord(
                        TelemetryCategory.SwitchFirmwareViewModel,
                        "SwitchFirmwareInstallFailed",
                        new TelemetryProperties { { TelemetryProperty.SwitchUpdatedTo, $"Switch firmware installation failed. Detail: {detail}" } }
                    );
                    _telemetryService.SetTelemetryRecord(installFailedRecord);
                }
            }
            catch (Exception ex)
            {
                UIManager.MessageBox($"{translation.UpdateControls.UpdateFailed}:" + ex.Message, translation.Common.Error);
                SetFirmwareUpdateState(FirmwareUpdateState.Error);
                Log.Error($"Error installing switch firmware: {ex.Message}");
                _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.SwitchFirmwareViewModel, "SwitchFirmwareInstallFailed", ex);
            }
            finally
            {
                // The downloaded file is deleted on every outcome, so another attempt needs a
                // fresh download.
                CleanupAndResetUpdateArtefacts();
                sw.Stop();
            }
        }

        /// <summary>
        /// Checks run in order (internet, then remote info, then local info, then comparison), and
        /// each branch also sets AvailableFirmwareText.
        /// </summary>
        private bool CheckIfNewFirmwareAvailable()
        {
            if (!IsInternetAvailable)
            {
                AvailableFirmwareText = translation.UpdateControls.NoInternet;
                return false;
            }
            if (string.IsNullOrEmpty(RemoteFirmwareVersion)
                || RemoteFirmwareVersion == translation.SwitchDashBoard.NotAvailable)
            {
                AvailableFirmwareText = translation.UpdateControls.InfoNotAvailable;
                return false;
            }
            // With no usable local version, the remote version is shown but no download is
            // offered.
            if (LocalFirmwareVersion == translation.SwitchDashBoard.NotAvailable
                || LocalFirmwareVersion == translation.UpdateControls.WrongSubnet)
            {
                AvailableFirmwareText = translation.UpdateControls.VersionAvailable + RemoteFirmwareVersion;
                return false;
            }
            // A negative result means the installed version is older than the published one.
            int compareResult = CompareVersions(LocalFirmwareVersion!, RemoteFirmwareVersion);
            if (compareResult < 0)
            {
                AvailableFirmwareText = translation.UpdateControls.VersionAvailable + RemoteFirmwareVersion;
                return true;
            }
            else
            {
                AvailableFirmwareText = translation.UpdateControls.VersionIsLatest;
                return false;
            }
        }

        /// <summary>
        /// Example: remote version 2.1.0 gives
        /// Downloads\&lt;WebUrl&gt;_switch_firmware_ver_2.1.0.bin under the user profile.
        /// </summary>
        private string GetDestinationFilePath()
        {
            var downloadsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var destinationFileName = $"{NvrModel.WebUrl}_switch_firmware_ver_{RemoteFirmwareVersion}.bin";
            return Path.Combine(downloadsFolder, destinationFileName);
        }

        /// <summary>
        /// Uses Version when both strings parse, so "1.9" against "1.10" is older, whereas a plain
        /// string compare would say newer. "1.2" counts as older than "1.2.0", because the missing
        /// build part compares as -1.
        /// </summary>
        private static int CompareVersions(string localVer, string remoteVer)
        {
            if (Version.TryParse(localVer, out Version? localVersion) && Version.TryParse(remoteVer, out Version? remoteVersion))
            {
                return localVersion.CompareTo(remoteVersion);
            }
            return string.Compare(localVer, remoteVer, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A download is enabled only when idle, online, connected, with a newer version and a
        /// valid link.
        /// </summary>
        private bool CanExecuteDownloadFirmware() =>
            UpdateState == FirmwareUpdateState.Idle
            && _switchMonitor.IsOnline
            && IsNewerVersionAvailable
            && IsInternetAvailable
            && !string.IsNullOrWhiteSpace(RemoteFirmwarePath);

        /// <summary>
        /// Install needs a completed download and an online switch.
        /// </summary>
        private bool CanExecuteInstallFirmware() =>
            UpdateState == FirmwareUpdateState.DownloadCompleted && _switchMonitor.IsOnline;

        /// <summary>
        /// Disabled while a launch is in progress, with no switch address, or with the switch
        /// offline.
        /// </summary>
        private bool CanExecuteOpenWebInterface() => 
            !_isOpeningWebInterface && !string.IsNullOrEmpty(_switchMonitor.GetIpAddress()) && _switchMonitor.IsOnline;

        private bool CanExecuteCancelDownload() => UpdateState == FirmwareUpdateState.Downloading;

        /// <summary>
        /// Progress is reset at once; the catch in DownloadFirmwareAsync returns the state to Idle
        /// when the downloader throws OperationCanceledException.
        /// </summary>
        private void CancelDownload()
        {
            if (_downloadCts != null && !_downloadCts.IsCancellationRequested)
            {
                _downloadCts.Cancel();
                DownloadProgress = 0;
            }
        }

        private async void ExecuteOpenWebInterface()
        {
            try
            {
                _isOpeningWebInterface = true;
                (OpenWebInterfaceCommand as RelayCommand)?.RaiseCanExecuteChanged();
                string protocol = _switchMonitor.GetProtocol();
                string browserScheme = protocol.Equals("https-relaxed", StringComparison.OrdinalIgnoreCase) ? "https" : protocol;
                string ipAddress = _switchMonitor.GetIpAddress();
                Process.Start(new ProcessStartInfo { FileName = $"{browserScheme}://{ipAddress}", UseShellExecute = true });
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.SwitchFirmwareViewModel, "WebInterfaceError", ex);
            }
            finally
            {
                _isOpeningWebInterface = false;
                (OpenWebInterfaceCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Only absolute http or https links are opened; anything else is logged and ignored.
        /// </summary>
        private void ExecuteViewReleaseNotes()
        {
            if (string.IsNullOrEmpty(ReleaseNotesUrl))
                return;
            if (!Uri.TryCreate(ReleaseNotesUrl, UriKind.Absolute, out Uri? uri)
                || !(uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                     || uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)))
            {
                Log.Error($"Release notes link is not a web address: {ReleaseNotesUrl}");
                return;
            }
            Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
        }
        
        public event System.EventHandler? ShowLoginRequested;
        public event System.EventHandler? HideLoginRequested;
        /// <summary>
        /// Reflects the coordinator's overlay flag; no change notification is raised for it here.
        /// </summary>
        public bool IsLoginOverlayActive => _loginCoordinator.IsLoginOverlayActive;

        /// <summary>
        /// ShowRetrySwitchButton reads the monitor directly, so it is raised by hand after the
        /// restart.
        /// </summary>
        private void RetrySwitchConnection()
        {
            _switchMonitor.ClearRebootAndRestart();
            OnPropertyChanged(nameof(ShowRetrySwitchButton));
        }

        /// <summary>
        /// Gives the help popup the local address and mask on the route plus the switch address, so
        /// the two subnets can be compared.
        /// </summary>
        private void OpenWrongSubnetPopup()
        {
            PopupService.ShowPopupWindow(new DifferentSubnetHelpControl(
                _switchMonitor.LocalIpOnRoute,
                _switchMonitor.LocalSubnetMaskOnRoute,
                _switchMonitor.GetIpAddress()
            ));
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Callers in this class pass nameof explicitly; CallerMemberName fills the name only when
        /// none is given.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
