/*
 * Code-behind for the backup page: it checks edition support and whether the service process is
 * running, then starts a system backup, polls its status on a timer and reports the outcome from
 * the saved backup and copy statuses. Settings read through IBackupSettingsManager carry the state
 * between visits, so reopening the page resumes polling while a backup is still Waiting, or shows
 * the result of a completed one. Every status change goes through UpdateUI, which also sets the
 * button states and the view model's progress and moves to the UI thread when needed. Each timer
 * tick runs a BackupStatusProcessor built during initialization. The copy step is hosted in this
 * page by swapping its content to the CopyBackupFile control, which navigates back by re-running
 * initialization.
 */
using ZalroRia.AcsBackupTool.Services;
using ZalroRia.PipeHandling;
using System;
using System.IO;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.AcsBackupTool.Models;
using System.Configuration;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZalroRia.Utils;
using ZalroRia.Telemetry;

namespace ZalroRia.AcsBackupTool
{
    public partial class BackupToolPage : Page
    {
        #region Member Variables

        private readonly BackupToolViewModel _backupToolViewModel;

        private readonly Translations translation = AppInfo.Translation;
        private readonly IBackupSettingsManager _settingsManager;

        private readonly CopyBackupFile _copyBackupFile;
        /// <summary>
        /// Built only after the support check and the service-process check both pass; each timer
        /// tick polls through this object.
        /// </summary>
        private BackupStatusProcessor _backupStatusProcessor;

        private readonly IBackupTimerService _backupStatusTimerService;
        private readonly IFileCopyService _fileCopyService;
        private readonly IBackupService _backupService;
        private readonly ITelemetryService _telemetryService;
        private readonly INetworkConnectivityService _connectivityService;

        /// <summary>
        /// Process name checked before backup is enabled, and again when the backup service reports
        /// an exception.
        /// </summary>
        private readonly string _processName = "AcsService";

        private Button StartSystemBackup_Button => StartSystemBackupButton;

        private Button CopyBackupFile_Button => CopyBackupFileButton;

        private TextBlock StartAndGetBackupStatus_TextBlock => StartAndGetBackupStatusTextBlock;

        #endregion

        #region Constructor

        public BackupToolPage(
            IBackupSettingsManager settingsManager,
            IFileCopyService fileCopyService,
            ITelemetryService telemetryService,
            IBackupService backupService,
            IBackupTimerService backupTimerService,
            CopyBackupFile copyBackupFile,
            INetworkConnectivityService connectivityService)
        {
            InitializeComponent();
            // Subscriptions to the connectivity and backup-service events are added in Loaded and
            // removed in Unloaded, not here.
            Loaded += BackupToolPage_Loaded;
            Unloaded += BackupToolPage_Unloaded;

            // Initialize services
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _fileCopyService = fileCopyService ?? throw new ArgumentNullException(nameof(fileCopyService));
            _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
            _backupService = backupService ?? throw new ArgumentNullException(nameof(backupService));
            _connectivityService = connectivityService ?? throw new ArgumentNullException(nameof(connectivityService));
            _backupStatusTimerService = backupTimerService ?? throw new ArgumentNullException(nameof(backupTimerService));

            // Initialize UI state
            BackupToolVariables.TrackType = AcsUtils.IsProVersionInstalled()
                ? translation.Acs.AcsProName
                : translation.Acs.Acs5Name;

            _backupToolViewModel = new BackupToolViewModel();
            // The lambda reads _copyBackupFile when it runs, not when it is created, so it sees
            // the field assigned a few lines below. The view model invokes it when a non-null file
            // name is selected.
            _backupToolViewModel.BindCopyFileActions(() =>
            {
                _copyBackupFile.OnSelect_DestinationPath();
            });

            _copyBackupFile = copyBackupFile ?? throw new ArgumentNullException(nameof(copyBackupFile));
            // The copy control gets the same view model instance that becomes this page's
            // DataContext.
            _copyBackupFile.SetViewModel(_backupToolViewModel);
            // Returning from the copy control re-runs the full initialization, which refreshes
            // strings, status and button states.
            _copyBackupFile.NavigateBack += OnNavigateBack;
            DataContext = _backupToolViewModel;

            // Each tick runs the status processor; the timer is started from SetupBackupTool and
            // PerformSystemBackupAction.
            _backupStatusTimerService.TimerElapsed += OnTimerElapsed;
        }
        #endregion

        #region Initialization Methods

        /// <summary>
        /// Runs on every load and on every return from the copy view. Order matters here: the
        /// content is chosen first, and then the support and service checks may end the method
        /// early. Only when both checks pass is the status processor built and the saved backup
        /// state restored.
        /// </summary>
        private void InitializeBackupToolPage()
        {
            InitializeStrings();
            // Restore is enabled from current connectivity; later UpdateUI calls can override this
            // through enableOtherButtons.
            RestoreDatabaseButton.IsEnabled = _connectivityService.IsInternetAvailable;

            StartAndGetBackupStatusTextBlock.Text = string.Empty;

            try
            {
                // The copy view is restored only when the saved copy status is Waiting and the
                // copy control reports a copy in progress; otherwise the standard content is
                // shown.
                if (_settingsManager.GetCopyStatus() == CopyStatus.Waiting && _copyBackupFile.IsCopying)
                {
                    Content_BackupToolPage.Content = _copyBackupFile;
                }
                else
                {
                    Content_BackupToolPage.Content = StandardContent;
                }
            }
            catch (ConfigurationErrorsException)
            {
                // Unreadable settings fall back to the standard view with the buttons enabled; the
                // support and service checks below still run and may disable them again.
                Content_BackupToolPage.Content = StandardContent;
                UpdateUI(translation.AcsBackupTool.StartNewBackup, enableStartBackupButton: true, enableOtherButtons: true);
            }
            if (!AcsUtils.IsBackupSupported())
            {
                // An unsupported edition disables every button. A stopped service only disables
                // Start and leaves copy and restore enabled.
                UpdateUI(string.Format(translation.AcsBackupTool.BackupToolNotSupported, BackupToolVariables.TrackType),
                    enableStartBackupButton: false, enableOtherButtons: false);
                return;
            }
            if (!CommonUtils.IsProcessRunning(_processName))
            {
                UpdateUI(string.Format(translation.AcsBackupTool.ServiceNotRunning, BackupToolVariables.TrackType),
                    enableStartBackupButton: false, enableOtherButtons: true);
                return;
            }
            // UpdateUI and BackupCompleted are passed in as callbacks, so messages and completion
            // handling produced by polling follow the same paths as the page's own. The lambda
            // writes progress straight to the view model.
            _backupStatusProcessor = new BackupStatusProcessor(
                _backupService,
                _settingsManager,
                _telemetryService,
                _backupStatusTimerService,
                _processName,
                translation,
                UpdateUI,
                BackupCompleted,
                status => _backupToolViewModel.ProgressStatus = status,
                null);
            SetupBackupTool();

        }

        private void InitializeStrings()
        {
            // Texts containing the edition name use TrackType, which the constructor sets.
            BackupToolTitle.Content = string.Format(translation.AcsBackupTool.BackupTitle, BackupToolVariables.TrackType);
            FeatureBackupTextBlock1.Text = translation.AcsBackupTool.FeatureString1;
            FeatureBackupTextBlock2.Text = string.Format(translation.AcsBackupTool.FeatureString2, BackupToolVariables.TrackType);
            FeatureBackupTextBlock3.Text = translation.AcsBackupTool.FeatureString3;
            FeatureBackupTextBlock4.Text = translation.AcsBackupTool.FeatureString4;
            FeatureCopyTextBlock1.Text = translation.AcsBackupTool.FeatureString5;
            FeatureRestoreTextBlock1.Text = string.Format(translation.AcsBackupTool.FeatureString6, BackupToolVariables.TrackType);
            BackupDatabasesHeader.Content = translation.AcsBackupTool.BackupDatabasesHeader;
            StatusLabel.Content = translation.Common.Status;
            StartSystemBackupButton.Content = translation.AcsBackupTool.StartBackup;
            CopyBackupHeader.Content = translation.AcsBackupTool.CopyBackup;
            CopyBackupFileButton.Content = translation.AcsBackupTool.CopyBackup;
            RestoreBackupHeader.Content = translation.AcsBackupTool.RestoreBackupHeader;
            RestoreDatabaseText.Text = translation.AcsBackupTool.OpenManual;
        }


        /// <summary>
        /// Restores the page from the saved backup status. Waiting resumes polling with all buttons
        /// disabled, Completed reports the result, and any other status leaves an idle page with
        /// both buttons enabled.
        /// </summary>
        private void SetupBackupTool()
        {
            StartSystemBackupButton.IsEnabled = true;
            CopyBackupFileButton.IsEnabled = true;
            // Endpoint URLs are refreshed before any status is read or polling restarts.
            _backupService.UpdateEndpointUrls();
            try
            {
                BackupStatus backupStatus = _settingsManager.GetBackupStatus();

                if (backupStatus == BackupStatus.Waiting)
                {
                    UpdateUI(translation.Common.Waiting, enableStartBackupButton: false, enableOtherButtons: false, BackupStatus.Waiting);
                    _backupStatusTimerService.StartTimer();
                }
                else if (backupStatus == BackupStatus.Completed)
                {
                    BackupCompleted();
                }
                else
                {
                    UpdateUI("", enableStartBackupButton: true, enableOtherButtons: true);
                }
            }
            catch (ConfigurationErrorsException)
            {
                // Unreadable settings are treated as no backup in progress.
                UpdateUI(translation.AcsBackupTool.StartNewBackup, enableStartBackupButton: true, enableOtherButtons: true);
            }
        }

        /// <summary>
        /// Also passed to BackupStatusProcessor as its completion callback. It checks that the
        /// archive still exists and marks it FileRemoved if it does not. Except after the directory
        /// check's early return, it always ends in UpdateUIBasedOnBackupAndCopyStatus, even after a
        /// caught exception, so a message set in a catch can be replaced there.
        /// </summary>
        private void BackupCompleted()
        {
            try
            {
                var archiveFilePath = _settingsManager.GetArchiveFilePath();

                // Check if the directory exists

                if (!Directory.Exists(Path.GetDirectoryName(archiveFilePath)) && !Directory.Exists(AcsUtils.AcsBackupFolder()))
                {
                    // Reached only when neither the archive's folder nor the backup folder exists;
                    // the method returns without looking at the copy status.
                    UpdateUI(translation.AcsBackupTool.BackupDirNotAccessible, enableStartBackupButton: true, enableOtherButtons: true);
                    return;
                }

                // Check if the file exists

                if (!File.Exists(archiveFilePath))
                {
                    // Recording FileRemoved makes the status switch below show
                    // LatestBackupRemoved.
                    _settingsManager.SetCopyStatus(CopyStatus.FileRemoved);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                UpdateUI(translation.AcsBackupTool.UnauthorizedDirectoryAccess + " " + ex.Message, enableStartBackupButton: true, enableOtherButtons: true);
            }
            catch (Exception ex)
            {
                UpdateUI(translation.Common.ErrorOccurred + " " + ex.Message, enableStartBackupButton: true, enableOtherButtons: true);
            }

            UpdateUIBasedOnBackupAndCopyStatus();
        }

        /// <summary>
        /// Chooses the message from the saved copy status. Statuses not listed leave the UI
        /// unchanged. Any exception, including one from reading settings, falls back to the
        /// start-new-backup prompt.
        /// </summary>
        private void UpdateUIBasedOnBackupAndCopyStatus()
        {
            try
            {
                var overallResult = _settingsManager.GetOverallResult();
                switch (_settingsManager.GetCopyStatus())
                {
                    case CopyStatus.FileCreated:
                        // The overall result must equal "Success" exactly, case included; any
                        // other value, null too, shows the failure text.
                        UpdateUI(overallResult == "Success" ? translation.AcsBackupTool.BackupSuccess : translation.AcsBackupTool.BackupFailure,
                        enableStartBackupButton: true,
                        enableOtherButtons: true);
                        // Moving to Waiting makes the result show once; on the next visit the
                        // Waiting case shows BackupNotCopied instead.
                        _settingsManager.SetCopyStatus(CopyStatus.Waiting);
                        break;

                    case CopyStatus.FileRemoved:
                        UpdateUI(translation.AcsBackupTool.LatestBackupRemoved, enableStartBackupButton: true, enableOtherButtons: true);
                        break;

                    case CopyStatus.FileCopied:
                        UpdateUI("", enableStartBackupButton: true, enableOtherButtons: true);
                        // After a copy the saved backup state is cleared, so the next load starts
                        // from an idle page.
                        _settingsManager.Reset();
                        break;

                    case CopyStatus.Waiting:
                        // Waiting with no archive on disk changes nothing.
                        if (File.Exists(_settingsManager.GetArchiveFilePath()))
                        {
                            UpdateUI(translation.AcsBackupTool.BackupNotCopied, enableStartBackupButton: true, enableOtherButtons: true);
                        }
                        break;
                }
            }
            catch
            {
                UpdateUI(translation.AcsBackupTool.StartNewBackup, enableStartBackupButton: true, enableOtherButtons: true);
            }
        }

        /// <summary>
        /// Access to the backup folder is checked, and requested if needed, before anything is
        /// reset or started. An exception while starting is shown after the BackupError text, and
        /// the buttons are re-enabled.
        /// </summary>
        private async Task ExecuteBackupProcess()
        {
            if (!await HasAccessToBackupDirectoryAsync())
            {
                UpdateUI(translation.AcsBackupTool.UserDeniedBackupAccess, enableStartBackupButton: true, enableOtherButtons: true);
                return;
            }
            try
            {
                await PerformSystemBackupAction();
            }
            catch (Exception ex)
            {
                UpdateUI(translation.AcsBackupTool.BackupError + " " + ex.Message, enableStartBackupButton: true, enableOtherButtons: true);
            }
        }

        /// <summary>
        /// Stores the backup folder both in BackupToolVariables and in settings on each call; the
        /// view model later combines BackupDir with the selected file name.
        /// </summary>
        private async Task<bool> HasAccessToBackupDirectoryAsync()
        {
            BackupToolVariables.BackupDir = AcsUtils.AcsBackupFolder();
            _settingsManager.SetBackupDir(BackupToolVariables.BackupDir);

            if (AdminUtils.HasFullAccessToDirectory(BackupToolVariables.BackupDir))
                return true;

            // Request access if needed
            try
            {
                // Runs only when full access is missing. If the elevated request through the pipe
                // reports success, access is checked again after a 2000 ms pause and that second
                // check is returned. A refusal or any exception yields false.
                if (await PipeElevatedTaskExecutor.ExecuteElevatedTaskForAccessAsync(BackupToolVariables.BackupDir))
                {
                    await Task.Delay(2000);
                    return AdminUtils.HasFullAccessToDirectory(BackupToolVariables.BackupDir);
                }
            }
            catch (Exception)
            {
                // Silently fail and return false - user will see access denied message
            }
            return false;
        }
        /// <summary>
        /// A stored backup id means an earlier backup's state is still saved, so settings are reset
        /// before a new backup starts. Polling starts only after StartSystemBackup completes; if
        /// that call throws, the timer stays stopped and the caller shows the error.
        /// </summary>
        private async Task PerformSystemBackupAction()
        {
            UpdateUI(translation.Common.Waiting + "...", enableStartBackupButton: false, enableOtherButtons: false);
            StartSystemBackupButton.IsEnabled = false;
            if (!string.IsNullOrEmpty(_settingsManager.GetSystemBackupId()))
            {
                _settingsManager.Reset();
            }
            _backupService.UpdateEndpointUrls();
            await _backupService.StartSystemBackup();
            _backupStatusTimerService.StartTimer();
        }

        #endregion

        #region Event Handlers
        /// <summary>
        /// Handler for the backup service's event: a null exception means a plain status message
        /// with the buttons enabled, and anything else takes the exception path.
        /// </summary>
        private void OnUpdateUIAndHandleException(string message, Exception ex)
        {
            if (ex != null)
            {
                HandleException(ex);
            }
            else
            {
                UpdateUI(message, enableStartBackupButton: true, enableOtherButtons: true);
            }
        }
        /// <summary>
        /// Start stays disabled in both branches. The message reports a stopped service process, or
        /// otherwise shows the exception text after a try-again prefix.
        /// </summary>
        private void HandleException(Exception ex)
        {
            if (!CommonUtils.IsProcessRunning(_processName))
            {
                UpdateUI(string.Format(translation.AcsBackupTool.ServiceNotRunning, BackupToolVariables.TrackType), enableStartBackupButton: false, enableOtherButtons: true);
            }
            else
            {
                UpdateUI(translation.Common.TryAgain + " " + ex.Message, enableStartBackupButton: false, enableOtherButtons: true);
            }
        }
        /// <summary>
        /// Sets the status text, both button groups and the view model's progress. It is also
        /// reached from timer ticks and service events, so off the UI thread it calls itself again,
        /// synchronously, through the Dispatcher. progressStatus defaults to NotStarted, so any
        /// call that leaves it out resets the progress state.
        /// </summary>
        private void UpdateUI(string statusText, bool enableStartBackupButton, bool enableOtherButtons, BackupStatus progressStatus = BackupStatus.NotStarted)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateUI(statusText, enableStartBackupButton, enableOtherButtons, progressStatus));
                return;
            }
            StartAndGetBackupStatus_TextBlock.Text = statusText;
            StartSystemBackup_Button.IsEnabled = enableStartBackupButton;
            CopyBackupFile_Button.IsEnabled = enableOtherButtons;
            // Restore follows enableOtherButtons, overriding the connectivity-based state until
            // connectivity changes again.
            RestoreDatabaseButton.IsEnabled = enableOtherButtons;
            _backupToolViewModel.ProgressStatus = progressStatus;
        }

        #endregion

        #region Button Event Handlers

        /// <summary>
        /// ExecuteBackupProcess catches errors from starting the backup, and reports them in the
        /// status text.
        /// </summary>
        private async void StartSystemBackupButton_ClickAsync(object sender, RoutedEventArgs e)
        {
            await ExecuteBackupProcess();
        }

        /// <summary>
        /// The content switches to the copy control only after access to the backup folder is
        /// confirmed or granted; a refusal shows a message box and keeps the current view.
        /// </summary>
        private async void CopyBackupFileButton_Click(object sender, RoutedEventArgs routedEventArgs)
        {
            if (!await HasAccessToBackupDirectoryAsync())
            {
                UIManager.MessageBox(translation.AcsBackupTool.UserDeniedBackupAccess, "",
                    MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Collapsed);
                return;
            }
            Content_BackupToolPage.Content = _copyBackupFile;
        }
        #endregion
        /// <summary>
        /// These subscriptions are removed in BackupToolPage_Unloaded; initialization runs again on
        /// each load.
        /// </summary>
        private void BackupToolPage_Loaded(object sender, RoutedEventArgs e)
        {
            _connectivityService.InternetAvailabilityChanged += NetworkAvailabilityChanged;
            _backupService.UpdateUIAndHandleExceptionEvent += OnUpdateUIAndHandleException;
            InitializeBackupToolPage();
        }

        private void OnNavigateBack(object sender, EventArgs e)
        {
            InitializeBackupToolPage();
        }
        /// <summary>
        /// Each tick runs one poll of the processor built in InitializeBackupToolPage.
        /// </summary>
        private async void OnTimerElapsed(object sender, EventArgs e)
        {
            await _backupStatusProcessor.ProcessAsync();
        }

        /// <summary>
        /// Clears the drive and file selection shared through BackupToolVariables, so a later visit
        /// does not reuse it. It then stops and disposes the injected timer service and removes the
        /// handlers added in Loaded.
        /// </summary>
        private void BackupToolPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clean up static variables when page is unloaded
            BackupToolVariables.SelectedDriveFileSystem = string.Empty;
            BackupToolVariables.SelectedDriveFreeAvailableSpace = 0;
            BackupToolVariables.SelectedAcsFileToCopy = string.Empty;

            // Unsubscribe from event handlers to prevent memory leaks
            _backupService.UpdateUIAndHandleExceptionEvent -= OnUpdateUIAndHandleException;

            // Stop the timer when the page is unloaded
            if (_backupStatusTimerService != null)
            {
                _backupStatusTimerService.StopTimer();
                _backupStatusTimerService.Dispose();
            }

            // Unsubscribe from connectivity events
            _connectivityService.InternetAvailabilityChanged -= NetworkAvailabilityChanged;
        }

        private void RestoreDatabaseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenManual();
        }

        /// <summary>
        /// When the restore section loads, the manual link is shown as a QR code; the restore
        /// button opens the same link through NetworkUtils.OpenUrl instead.
        /// </summary>
        private void RestoreDatabase_Loaded(object sender, RoutedEventArgs e)
        {
            OpenManual(RestoreDatabaseQrCode);
        }

        /// <summary>
        /// With a control, the manual URL is drawn into it as a QR code; without one, the URL is
        /// opened. In both cases an empty URL shows an information box instead.
        /// </summary>
        private void OpenManual(System.Windows.Controls.Image qrCodeControl = null)
        {
            string helpUrl = RetrieveManualUrl();

            if (string.IsNullOrEmpty(helpUrl))
            {
                UIManager.MessageBox(translation.AcsBackupTool.UserManualNotAvailable, translation.Common.Information,
                    MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Information);
                return;
            }

            if (qrCodeControl != null)
            {
                CommonUtils.GenerateQRCode(qrCodeControl, helpUrl);
            }
            else
            {
                NetworkUtils.OpenUrl(helpUrl);
            }
        }

        /// <summary>
        /// Chooses the manual page and anchor by installed edition, then lets LocalizationUtils
        /// build the URL for the supported locales.
        /// </summary>
        private static string RetrieveManualUrl()
        {
            string onlineManualPage = AcsUtils.IsProVersionInstalled() ? "telvonex-camera-station-pro#restore-database" : "telvonex-camera-station-5#restore-database";
            return LocalizationUtils.GenerateWebUrl("https://help.telvonex.com/", onlineManualPage,
                LocalizationUtils.OnlineManualSupportedLocales);
        }
        /// <summary>
        /// Dispatcher.Invoke applies the change on the UI thread whichever thread raises the event,
        /// and blocks the caller until the change has run.
        /// </summary>
        private void NetworkAvailabilityChanged(object sender, bool isInternetAvailable)
        {
            Dispatcher.Invoke(() =>
            {
                RestoreDatabaseButton.IsEnabled = isInternetAvailable;
            });
        }
    }
}
