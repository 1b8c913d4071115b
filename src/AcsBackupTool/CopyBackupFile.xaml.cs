/*
 * WPF control for copying a backup archive from the backup folder to a user-chosen destination. On
 * load it lists the folder's .zip files newest first, unless a copy is already running, in which
 * case it restores the running copy's UI. Choosing a destination runs OnSelect_DestinationPath,
 * which checks the archive's size against the target drive before enabling the copy button. The
 * same button starts a copy through IFileCopyService or, while IsCopying is set, pauses it and
 * asks whether to cancel. IsCopying, _isCanceling, _cancelConfirmationPending and the per-copy
 * CancellationTokenSource are shared by the start, progress and cancel paths to keep late progress
 * reports or duplicate cancels from overwriting the displayed state.
 */
using System;
using System.IO;
using System.Linq;
using ZalroRia.AcsBackupTool.Models;
using ZalroRia.AcsBackupTool.Services;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Telemetry;
using ZalroRia.Utils;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using static System.Windows.MessageBoxResult;

namespace ZalroRia.AcsBackupTool
{
    public partial class CopyBackupFile : UserControl
    {
        /// <summary>
        /// Static, so the same translation set serves every instance and the static
        /// RetrieveAndPopulateComboBox.
        /// </summary>
        private static readonly Translations translation = AppInfo.Translation;

        /// <summary>
        /// Replaced on every copy start. Its token goes to the copy service, and UpdateProgress and
        /// the post-copy checks read its cancellation flag.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Despite the names, the two path fields hold full file paths, each built by combining a
        /// folder with the archive file name.
        /// </summary>
        private string _sourceFileDirectory;
        private string _destinationFileDirectory;
        private readonly IBackupSettingsManager _settingsManager;
        private BackupToolViewModel _backupToolViewModel;
        /// <summary>
        /// Created in the constructor, so reports are posted back to the UI thread the control was
        /// built on, and UpdateProgress can touch controls directly.
        /// </summary>
        private readonly IProgress<double> _copyProgressReporter;
        private readonly IFileCopyService _fileCopyService;
        private readonly ITelemetryService _telemetryService;
        private readonly IFolderBrowseService _folderBrowseService;

        // Guard so the async progress reporter from a just-cancelled copy can't overwrite "Cancelled".
        private bool _isCanceling;
        // Guard against re-entrant cancel requests while the confirmation dialog is open.
        private bool _cancelConfirmationPending;

        /// <summary>
        /// Set true when the copy UI is set up and false in ResetUIElements; the copy button and
        /// Loaded both branch on it.
        /// </summary>
        public bool IsCopying { get; private set; }
        public event EventHandler NavigateBack;

        /// <summary>
        /// Rejects null services. Screen setup waits for the Loaded event, so SetViewModel can
        /// still be called after construction, before the control is shown.
        /// </summary>
        public CopyBackupFile(
            IBackupSettingsManager settingsManager,
            IFileCopyService fileCopyService,
            ITelemetryService telemetryService,
            IFolderBrowseService folderBrowseService)
        {
            InitializeComponent();
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _fileCopyService = fileCopyService ?? throw new ArgumentNullException(nameof(fileCopyService));
            _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
            _folderBrowseService = folderBrowseService ?? throw new ArgumentNullException(nameof(folderBrowseService));

            _copyProgressReporter = new Progress<double>(UpdateProgress);

            Loaded += CopyBackupFile_Loaded;
            CopyFileToDeviceStatusTextBlock.Text = string.Empty;
        }

        /// <summary>
        /// Must be called before the control loads. Browsing and destination validation write to
        /// the view model without a null check.
        /// </summary>
        public void SetViewModel(BackupToolViewModel viewModel)
        {
            _backupToolViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        }

        /// <summary>
        /// Shows the percentage with no decimals, so 42.6 displays as "43%". It disables the file
        /// list on each report, so the selection cannot change mid-copy.
        /// </summary>
        private void UpdateProgress(double percent)
        {
            // Ignore any late progress once a cancel is in flight (or confirmation is pending) so
            // the UI can't revert to "Copying ..." after "Cancelling..." is shown.
            if (_isCanceling || _cancelConfirmationPending || (_cts?.IsCancellationRequested ?? false))
            {
                return;
            }

            CopyFileProgressBar.Value = percent;
            SelectFileToCopyComboBox.IsEnabled = false;
            CopyFileToDeviceStatusTextBlock.Text = $"{translation.Common.Copied} {percent:F0}%";

            if (_backupToolViewModel != null)
            {
                _backupToolViewModel.CopyProgress = percent;
            }
        }

        /// <summary>
        /// Resets the shared backup folder to the default folder and saves it, replacing any folder
        /// set from a backup result. Controls start enabled and each failed check below disables
        /// what can no longer be used and stops.
        /// </summary>
        private void InitializeCopyBackupView()
        {
            InitializeStrings();

            BackupToolVariables.BackupDir = AcsUtils.AcsBackupFolder();
            _settingsManager.SetBackupDir(BackupToolVariables.BackupDir);
            DataContext = _backupToolViewModel;

            // Optimistically enable and let the probes disable, so a failed directory probe cannot
            // leave the controls stuck disabled.
            BrowseButton.IsEnabled = true;
            CopyFileToDeviceButton.IsEnabled = true;
            SelectFileToCopyComboBox.IsEnabled = true;

            // A missing or not fully accessible folder disables all three controls.
            if (!Directory.Exists(BackupToolVariables.BackupDir) || !AdminUtils.HasFullAccessToDirectory(BackupToolVariables.BackupDir))
            {
                CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.BackupDirNotAccessible;
                BrowseButton.IsEnabled = false;
                CopyFileToDeviceButton.IsEnabled = false;
                SelectFileToCopyComboBox.IsEnabled = false;
                return;
            }

            // With no destination chosen yet, only the copy button is disabled; Browse stays
            // usable so a destination can still be picked.
            if (string.IsNullOrEmpty(SaveToTextBlock.Text))
            {
                CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.SelectFileToCopy;
                CopyFileToDeviceButton.IsEnabled = false;
            }

            if (!RetrieveAndPopulateComboBox(SelectFileToCopyComboBox, BackupToolVariables.BackupDir))
            {
                CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.ErrorRetrievingFiles;
                BrowseButton.IsEnabled = false;
                CopyFileToDeviceButton.IsEnabled = false;
                return;
            }
            else
            {
                // An empty folder gives an empty list whose selected item is null, so this branch
                // catches the "no archives" case.
                if (string.IsNullOrEmpty(SelectFileToCopyComboBox.SelectedItem as string))
                {
                    CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.BackupFolderEmpty;
                    BrowseButton.IsEnabled = false;
                    CopyFileToDeviceButton.IsEnabled = false;
                    return;
                }
                else
                {
                    // Keeps the current selection and falls back to the first, newest archive when
                    // none is selected.
                    var lastChosenFile = SelectFileToCopyComboBox.SelectedIndex;
                    SelectFileToCopyComboBox.SelectedIndex = lastChosenFile != -1 ? lastChosenFile : 0;
                }
            }
        }

        /// <summary>
        /// The copy button's caption follows IsCopying, so the button reads Cancel if the strings
        /// are reloaded during a copy.
        /// </summary>
        private void InitializeStrings()
        {
            CopyBackupFileHeader.Content = translation.AcsBackupTool.CopyBackupFileHeader;
            SelectFileToCopyLabel.Content = translation.AcsBackupTool.SelectFileToCopyLabel;
            SaveToLabel.Content = translation.AcsBackupTool.SaveTo;
            BrowseButton.Content = translation.Common.Browse;
            StatusLabel.Content = translation.Common.Status;
            CopyFileToDeviceButton.Content = IsCopying ? translation.Common.Cancel : translation.AcsBackupTool.CopyFile;
        }

        /// <summary>
        /// Fills the combo box with display strings of the form "name (size, Created yyyy-MM-dd
        /// HH:mm:ss)". They are ordered by last write time, newest first, although the date shown
        /// is the creation time. Returns false on any exception and leaves the combo box unchanged;
        /// an empty folder still returns true, with no selection.
        /// </summary>
        private static bool RetrieveAndPopulateComboBox(ComboBox comboBox, string backupDirectory)
        {
            try
            {
                var fileInfo = Directory.GetFiles(backupDirectory, "*.zip")
                                        .OrderByDescending(f => new FileInfo(f).LastWriteTime)
                                        .Select(filePath =>
                                        {
                                            var fileInfo = new FileInfo(filePath);
                                            var fileName = Path.GetFileName(filePath);
                                            var fileSize = Services.FileService.FormatFileSize(fileInfo.Length);
                                            var creationDate = fileInfo.CreationTime.ToString("yyyy-MM-dd HH:mm:ss");
                                            return $"{fileName} ({fileSize}, {translation.Common.Created} {creationDate})";
                                        }).ToList();

                comboBox.ItemsSource = fileInfo;
                comboBox.SelectedItem = fileInfo.FirstOrDefault();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Browse stays disabled while the picker is open and is re-enabled in finally on every
        /// path, including the early returns.
        /// </summary>
        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BrowseButton.IsEnabled = false;

                if (!TryGetOwnerWindowHandle(out IntPtr hwndOwner))
                {
                    Log.Warn("No window handle available for the folder picker.");
                    CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.FolderPickerError;
                    return;
                }

                // Cancel leaves SaveTo untouched.
                var result = await _folderBrowseService.BrowseForDestinationAsync(hwndOwner);
                // Choosing Cancel in the picker leaves the current destination and status
                // untouched.
                if (result.Status == FolderBrowseStatus.Cancelled)
                {
                    return;
                }

                if (result.Status == FolderBrowseStatus.Unusable)
                {
                    CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.BackupDirNotAccessible;
                    return;
                }

                // Publish the selection, then update the UI.
                FolderSelectionService.Apply(result.Selection);
                _backupToolViewModel.DestinationFilePath = result.Selection.Path;
                OnSelect_DestinationPath();
            }
            catch (Exception ex)
            {
                Log.Error($"Folder picker failed: {ex}");
                CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.FolderPickerError;
            }
            finally
            {
                BrowseButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Uses the window hosting this control, or else the application's main window. Returns
        /// false when there is no window or its native handle has not been created yet.
        /// </summary>
        private bool TryGetOwnerWindowHandle(out IntPtr handle)
        {
            handle = IntPtr.Zero;
            var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            if (owner == null)
            {
                return false;
            }

            handle = new WindowInteropHelper(owner).Handle;
            return handle != IntPtr.Zero;
        }

        /// <summary>
        /// Revalidates the chosen archive and destination and keeps the copy button disabled unless
        /// every check passes. It reads the archive from BackupToolVariables.SelectedAcsFileToCopy,
        /// not from the combo box text.
        /// </summary>
        public void OnSelect_DestinationPath()
        {
            CopyFileToDeviceStatusTextBlock.Text = string.Empty;
            CopyFileToDeviceButton.IsEnabled = false;
            if (String.IsNullOrEmpty(SaveToTextBlock.Text) || SelectFileToCopyComboBox.SelectedItem == null)
            {
                CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.SelectFileToCopy;
                return;
            }
            var acsFileToCopy = BackupToolVariables.SelectedAcsFileToCopy;

            // Extract only the .zip file name using a regular expression
            string pattern = @"^(.*?\.zip)\s+\(.*\)$";
            Match fileMatch = Regex.Match(acsFileToCopy, pattern);
            string fileNameOnly = fileMatch.Success ? fileMatch.Groups[1].Value : acsFileToCopy;

            // Make sure the file still exists
            if (!File.Exists(fileNameOnly))
            {
                CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.FileDoesNotExist;
                return;
            }

            long fileSize = Services.FileService.GetFileSize(fileNameOnly);
            string fileName = Path.GetFileName(fileNameOnly);

            // 4294967296 is 2^32 bytes (4 GiB). FAT32 files can be at most one byte less, so any
            // file of at least this size is rejected for a FAT32 drive.
            if (BackupToolVariables.SelectedDriveFileSystem.Equals("FAT32", StringComparison.OrdinalIgnoreCase) &&
                fileSize >= 4294967296)
            {
                // FAT32 won't accept a file greater than 4GB
                CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.BackupFileTooLarge;
                return;
            }

            // A reported free space of 0 skips this check. Otherwise a 5 GB archive on a drive
            // with 4 GB free is rejected.
            if (fileSize >= BackupToolVariables.SelectedDriveFreeAvailableSpace && BackupToolVariables.SelectedDriveFreeAvailableSpace != 0)
            {
                // Not enough drive space
                CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.DriveNotEnoughSpace;
                return;
            }

            CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.FileWillBeCopiedTo + " " + BackupToolVariables.DestinationPathSelection;
            _backupToolViewModel.SelectedFileName = fileName;
            // Makes the destination text visible again; ResetUIElements sets its opacity to 0 when
            // the archive list is empty.
            SaveToTextBlock.Opacity = 100;
            CopyFileToDeviceButton.IsEnabled = true;
        }

        /// <summary>
        /// The same button starts a copy or, during one, runs the pause-and-confirm cancel flow.
        /// </summary>
        private async void CopyFileToDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsCopying)
            {
                await CopyFileToDeviceButton_Cancellation();
            }
            else
            {
                await CopyFileToDeviceButton_StartCopyOperation();
            }
        }

        /// <summary>
        /// The file name is the combo box text up to the first '(' with spaces trimmed, so "a.zip
        /// (1.2 GB, ...)" gives "a.zip". It is joined to the backup folder for the source path and
        /// to the chosen destination for the target path.
        /// </summary>
        private async Task CopyFileToDeviceButton_StartCopyOperation()
        {
            _cts = new CancellationTokenSource();

            if (SelectFileToCopyComboBox.SelectedItem != null)
            {
                string fileName = SelectFileToCopyComboBox.Text;
                int parenthesisIndex = fileName?.IndexOf('(') ?? -1;
                fileName = parenthesisIndex != -1
                    ? fileName.Substring(0, parenthesisIndex).Trim()
                    : null;

                _sourceFileDirectory = Path.Combine(BackupToolVariables.BackupDir, fileName);
                _destinationFileDirectory = Path.Combine(BackupToolVariables.DestinationPathSelection, fileName);

                try
                {
                    CopyFileToDeviceButton_SetupUIForCopyOperation();

                    await _fileCopyService.CopyFileAsync(_sourceFileDirectory, _destinationFileDirectory, _copyProgressReporter, _cts.Token);

                    // A cancel may be confirmed after the copy has finished, so success is
                    // reported only if no cancel was requested or started.
                    if (!(_cts?.IsCancellationRequested ?? false) && !_isCanceling)
                    {
                        CopyFileToDeviceButton_SuccessfulCopy();
                    }
                }
                catch (OperationCanceledException)
                {
                    await CopyFileToDeviceButton_CancelCopyOperation();
                }
                catch (Exception ex)
                {
                    CopyFileToDeviceButton_OtherExceptions(ex);
                }
            }
        }

        /// <summary>
        /// Setting IsCopying here switches the button to the cancel flow. The copy status is set to
        /// Waiting until the copy succeeds.
        /// </summary>
        private void CopyFileToDeviceButton_SetupUIForCopyOperation()
        {
            IsCopying = true;
            CopyFileToDeviceStatusTextBlock.Text = translation.Common.Copying;
            _settingsManager.SetCopyStatus(CopyStatus.Waiting);
            SelectFileToCopyComboBox.IsEnabled = false;
            BrowseButton.IsEnabled = false;
            CopyFileProgressBar.Visibility = Visibility.Visible;
            CopyFileToDeviceButton.Content = translation.Common.Cancel;
        }

        /// <summary>
        /// Checks the cancel flags again, because this method is only safe to finish when the copy
        /// was not cancelled. The archive size for telemetry is read from the copied destination
        /// file.
        /// </summary>
        private void CopyFileToDeviceButton_SuccessfulCopy()
        {
            if ((_cts?.IsCancellationRequested ?? false) || _isCanceling)
            {
                return;
            }

            CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.FileCopiedSuccess + " " + _destinationFileDirectory + ".";
            _settingsManager.SetCopyStatus(CopyStatus.FileCopied);

            // Log the CopyBackup event.
            long copiedArchiveSize = Services.FileService.GetFileSize(_destinationFileDirectory);
            var copyTelemetryRecord = _telemetryService.CreateTelemetryRecord(
                TelemetryCategory.AcsBackupTool,
                "CopyBackup",
                new TelemetryProperties
                {
                    { TelemetryProperty.CopyStatus, CopyStatus.FileCopied.ToString() },
                    { TelemetryProperty.SystemBackupArchiveSize, copiedArchiveSize.ToString() }
                });
            _telemetryService.SetTelemetryRecord(copyTelemetryRecord, false);

            CopyFileToDeviceButton_ResetUIElements();
        }

        // Pause and ask for confirmation; "No" resumes copying, "Yes" cancels and deletes the partial file.
        private async Task CopyFileToDeviceButton_Cancellation()
        {
            if (_cancelConfirmationPending || _isCanceling)
            {
                return;
            }

            _cancelConfirmationPending = true;
            try
            {
                // Pause the copy while the dialog is open.
                await _fileCopyService.PauseAsync();
                // The copy can finish while PauseAsync is awaited. In that case IsCopying is
                // already false, so the copy is resumed and no dialog is shown.
                if (!IsCopying)
                {
                    // The copy finished while the request was being observed; nothing to cancel.
                    _fileCopyService.Resume();
                    return;
                }

                CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.CopyPaused;
                var cancelConfirmationResult = UIManager.MessageBox(
                    translation.AcsBackupTool.ConfirmCancelCopyOperation,
                    translation.Common.Confirm,
                    MessageBoxButton.YesNo);

                if (cancelConfirmationResult == Yes)
                {
                    await CopyFileToDeviceButton_CancelCopyOperation();
                }
                else
                {
                    _fileCopyService.Resume();
                    CopyFileToDeviceStatusTextBlock.Text = translation.Common.Copying;
                }
            }
            finally
            {
                // Cleared on every path so that UpdateProgress accepts progress again after a "No"
                // answer.
                _cancelConfirmationPending = false;
            }
        }

        /// <summary>
        /// Cancels the token before awaiting the service's delete of the partial destination file.
        /// The _isCanceling flag stays set throughout, so progress and success updates that arrive
        /// late are ignored until ResetUIElements clears it.
        /// </summary>
        private async Task CopyFileToDeviceButton_CancelCopyOperation()
        {
            // Cancel confirmed (or the copy already observed the request): stop copying and delete
            // the partial destination file.
            if (_isCanceling)
            {
                return;
            }

            _isCanceling = true;
            try
            {
                _cts.Cancel();
                // When already on the UI thread, Dispatcher.Invoke runs the update at once, so the
                // cancelling state shows before the delete is awaited.
                Dispatcher.Invoke(ApplyCancelingState);

                await _fileCopyService.CancelAndDeleteAsync(_destinationFileDirectory);

                Dispatcher.Invoke(() =>
                {
                    CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.CopyOperationCanceled;
                    // Keep the screen's previously selected file and destination path intact so the
                    // user can retry the copy without re-selecting anything.
                    SelectFileToCopyComboBox.IsEnabled = true;
                    BrowseButton.IsEnabled = true;
                    SaveToTextBlock.Opacity = 100;
                });
            }
            finally
            {
                // Always leave the service copy-capable after cancellation; without this, Pause()
                // could suppress the next copy after the confirmed-cancel path.
                _fileCopyService.Resume();
                CopyFileToDeviceButton_ResetUIElements();
            }
        }

        /// <summary>
        /// Clears both the copying and cancelling flags. It leaves the copy button disabled until a
        /// destination is validated again by OnSelect_DestinationPath.
        /// </summary>
        private void CopyFileToDeviceButton_ResetUIElements()
        {
            IsCopying = false;
            _isCanceling = false;
            CopyFileProgressBar.Value = 0;
            CopyFileProgressBar.Visibility = Visibility.Collapsed;
            SelectFileToCopyComboBox.IsEnabled = true;
            CopyFileToDeviceButton.Content = translation.AcsBackupTool.CopyFile;
            BrowseButton.IsEnabled = true;
            CopyFileToDeviceButton.IsEnabled = false;
            // With no archives left, Browse is disabled and the destination text is hidden.
            if (SelectFileToCopyComboBox.Items.Count == 0)
            {
                BrowseButton.IsEnabled = false;
                SaveToTextBlock.Opacity = 0;
            }
        }

        /// <summary>
        /// Resets the UI and reloads the archive list before showing the exception message in the
        /// status line.
        /// </summary>
        private void CopyFileToDeviceButton_OtherExceptions(Exception ex)
        {
            CopyFileToDeviceButton_ResetUIElements();
            RetrieveAndPopulateComboBox(SelectFileToCopyComboBox, BackupToolVariables.BackupDir);
            Dispatcher.Invoke(() =>
            {
                CopyFileToDeviceStatusTextBlock.Text = ex.Message;
            });
        }

        /// <summary>
        /// Loaded fires each time the control re-enters the visual tree. During a copy,
        /// re-initializing would reset the backup folder and re-enable controls, so the running
        /// copy's UI is restored instead.
        /// </summary>
        private void CopyBackupFile_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsCopying)
            {
                RestoreActiveCopyState();
                return;
            }

            InitializeCopyBackupView();
        }

        // Re-entering the copy view while a copy is active keeps the running copy's UI instead of
        // re-initializing it.
        private void RestoreActiveCopyState()
        {
            DataContext = _backupToolViewModel;
            SelectFileToCopyComboBox.IsEnabled = false;
            BrowseButton.IsEnabled = false;
            CopyFileProgressBar.Visibility = Visibility.Visible;
            // During cancellation the button stays disabled, so the user cannot start another
            // cancel.
            if (_isCanceling)
            {
                ApplyCancelingState();
                return;
            }

            CopyFileToDeviceStatusTextBlock.Text = translation.Common.Copying;
            CopyFileToDeviceButton.Content = translation.Common.Cancel;
            CopyFileToDeviceButton.IsEnabled = true;
        }

        /// <summary>
        /// Disables every control, so nothing can be started or changed until ResetUIElements runs.
        /// </summary>
        private void ApplyCancelingState()
        {
            CopyFileToDeviceStatusTextBlock.Text = translation.AcsBackupTool.CancelingCopyOperation;
            CopyFileToDeviceButton.Content = translation.Common.Cancel;
            CopyFileToDeviceButton.IsEnabled = false;
            SelectFileToCopyComboBox.IsEnabled = false;
            BrowseButton.IsEnabled = false;
        }

        /// <summary>
        /// Raises NavigateBack for the host to handle. The copy state is left as it is, and Loaded
        /// restores it if the control is shown again.
        /// </summary>
        private void NavigateBackButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateBack?.Invoke(this, EventArgs.Empty);
        }
    }
}
