/*
 * Backs an update dialog in WPF. It reads an opt-out flag from the registry and exposes Update and
 * Close commands. The update command drives an AutoUpdateHandler through download, validation and
 * installation. Every change of CurrentState runs UpdateUIState, which maps the new state to the
 * visibility, enabled and text properties the view binds to, then raises change notifications for
 * them. A failing step sets StatusMessage first and then moves to Failed. Installer files are
 * cleaned up before the download and again when the run ends, whatever its outcome.
 */
using System;
using ZalroRia.Utils;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

public class AutoUpdateViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// One handler instance serves both CheckForUpdatesAsync and the update run, so any state it
    /// keeps is shared between them.
    /// </summary>
    private readonly ZalroRia.Utils.AutoUpdateHandler _autoUpdateHandler;
    private UpdateState _currentState;
    private double _downloadProgress;
    private bool _alwaysCheckForUpdates;

    #region INotifyPropertyChanged Members

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion

    #region Commands

    public ICommand UpdateCommand { get; }
    public ICommand CloseCommand { get; }

    #endregion

    #region Public Properties

    public string StatusMessage { get; private set; }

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
    /// The setter has no equality check, so assigning the same state again still raises the
    /// notification and recomputes every UI flag.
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
        set
        {
            _downloadProgress = value;
            OnPropertyChanged(nameof(DownloadProgress));
        }
    }

    /// <summary>
    /// The registry stores the inverse of this flag under OptOutAutoUpdate. Unchanged values are
    /// ignored, so no registry write happens.
    /// </summary>
    public bool AlwaysCheckForUpdates
    {
        get => _alwaysCheckForUpdates;
        set
        {
            if (_alwaysCheckForUpdates != value)
            {
                _alwaysCheckForUpdates = value;
                OnPropertyChanged(nameof(AlwaysCheckForUpdates));
                RegistryUtils.SetRegistryValue("OptOutAutoUpdate", !_alwaysCheckForUpdates);
            }
        }
    }

    #endregion



    #region Constructor

    /// <summary>
    /// Field initializers run before the constructor body, so the translations are already
    /// available when the constructor reads their texts.
    /// </summary>
    private readonly ZalroRia.DataModels.Translations translation = ZalroRia.App.Translation;

    public AutoUpdateViewModel()
    {
        
        _autoUpdateHandler = new AutoUpdateHandler();
        // The backing field starts false. If the stored opt-out is false, this assigns true, which
        // differs from the field, so the setter writes false back to the registry. If the stored
        // opt-out is true, it assigns false, which equals the field, so nothing is written.
        AlwaysCheckForUpdates = !RegistryUtils.GetRegistryValue("OptOutAutoUpdate", false);
        // UpdateAsync catches its own exceptions, so this async lambda does not let failures
        // escape the command.
        UpdateCommand = new RelayCommand(async () => await UpdateAsync());
        CloseCommand = new RelayCommand(Close);

        // Sets the Initial flags and status text. The button texts and title below are plain
        // assignments with no change notification.
        SetState(UpdateState.Initial);
        AutoUpdateUpdateTitle = translation.UpdateControls.UpdateAvailable;
        UpdateButtonText = translation.UpdateControls.Update;
        CancelButtonText = translation.Common.Cancel;
        CloseButtonText = translation.Common.Close;
        CheckForUpdateText = translation.AutoUpdate.CheckAutomatically;
    }

    #endregion

    #region State Management

    /// <summary>
    /// The only entry point for state changes. Going through the CurrentState setter is what keeps
    /// the UI flags in step.
    /// </summary>
    private void SetState(UpdateState state)
    {
        CurrentState = state;
    }

    #endregion

    #region Update Operations
    private async Task UpdateAsync()
    {

        try
        {
            SetState(UpdateState.Downloading);
            // Removes leftovers from an earlier run before a fresh destination path is chosen.
            _autoUpdateHandler.CleanupInstallationArtifacts();

            var destinationPath = _autoUpdateHandler.GetDownloadDestinationPath();

            // Progress<T> posts each report to the synchronization context captured here, so
            // DownloadProgress is raised on the thread that created it.
            var progress = new Progress<double>(percent => DownloadProgress = percent);
            bool downloadSuccess = await _autoUpdateHandler.DownloadInstallerAsync(destinationPath, progress);

            // A false result from the handler is treated like a failure, but without an exception.
            // The message is set before SetState because the Failed case leaves StatusMessage
            // untouched.
            if (!downloadSuccess)
            {
                StatusMessage = translation.UpdateControls.DownloadFailed;
                SetState(UpdateState.Failed);
                return;
            }

            // Validation only runs on a fully downloaded file. A failed check stops the run before
            // installation.
            SetState(UpdateState.Validating);
            bool isValid = await _autoUpdateHandler.ValidateDownloadedFileAsync(destinationPath);

            if (!isValid)
            {
                StatusMessage = translation.UpdateControls.CheckIntegrityFailed;
                SetState(UpdateState.Failed);
                return;
            }

            SetState(UpdateState.Installing);
            await _autoUpdateHandler.HandleInstallationAsync(destinationPath);
        }
        catch (UnauthorizedAccessException)
        {
            StatusMessage = translation.UpdateControls.UpdateFailed + ": Access denied. Please accept the UAC prompt to proceed.";
            SetState(UpdateState.Failed);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = translation.Wizard.ActionCanceled;
            SetState(UpdateState.Failed);
        }
        catch (FileNotFoundException ex)
        {
            StatusMessage = $"{translation.UpdateControls.UpdateFailed}: {ex.Message}";
            SetState(UpdateState.Failed);
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = $"{translation.UpdateControls.UpdateFailed}: {ex.Message}";
            SetState(UpdateState.Failed);
        }
        catch (Exception ex)
        {
            StatusMessage = $"{translation.UpdateControls.UpdateFailed}: {ex.Message}";
            SetState(UpdateState.Failed);
        }
        finally
        {
            // Runs after success, failure or cancellation alike, so downloaded installer files do
            // not remain after the run ends.
            _autoUpdateHandler.CleanupInstallationArtifacts();
        }
    }

    /// <summary>
    /// Recomputes the bound flags from the current state, then notifies all nine properties,
    /// whether or not they changed.
    /// </summary>
    private void UpdateUIState()
    {

        switch (_currentState)
        {
            case UpdateState.Initial:
                StatusMessage = translation.UpdateControls.NewArtVersion;
                IsCheckboxVisible = true;
                // The strings are names of WPF Visibility values, which the binding converts from
                // text.
                ProgressBarVisibility = "Collapsed";
                IsProgressIndicatorVisible = false;
                IsUpdateButtonVisible = true;
                IsCancelButtonVisible = false;
                IsCloseButtonVisible = true;
                IsUpdateButtonEnabled = true;
                IsCancelButtonEnabled = true;
                break;

            case UpdateState.Downloading:
                StatusMessage = translation.UpdateControls.DownloadLatest;
                IsCheckboxVisible = false;
                ProgressBarVisibility = "Visible";
                IsProgressIndicatorVisible = false;
                IsUpdateButtonVisible = true;
                IsCancelButtonVisible = false;
                IsCloseButtonVisible = false;
                IsUpdateButtonEnabled = false;
                IsCancelButtonEnabled = true;
                break;

            // Validating and Installing do not set the enabled flags, so they keep their
            // Downloading values: the update button stays disabled.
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

            // StatusMessage is not assigned here, so the failure text set in UpdateAsync just
            // before this state is what the view shows.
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

            // Success keeps whatever StatusMessage was last set.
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
        OnPropertyChanged(nameof(IsCheckboxVisible));
        OnPropertyChanged(nameof(ProgressBarVisibility));
        OnPropertyChanged(nameof(IsProgressIndicatorVisible));
        OnPropertyChanged(nameof(IsUpdateButtonVisible));
        OnPropertyChanged(nameof(IsCancelButtonVisible));
        OnPropertyChanged(nameof(IsCloseButtonVisible));
        OnPropertyChanged(nameof(IsUpdateButtonEnabled));
        OnPropertyChanged(nameof(IsCancelButtonEnabled));
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Passes forceCheck straight to the handler and returns its answer without changing dialog
    /// state.
    /// </summary>
    public async Task<bool> CheckForUpdatesAsync(bool forceCheck = false)
    {
        return await _autoUpdateHandler.IsUpdateAvailable(forceCheck);
    }

    #endregion

    #region Window Management

    private void Close()
    {
        // Using LINQ to find the active window.
        var activeWindow = Application.Current.Windows
            .OfType<Window>()
            .SingleOrDefault(w => w.IsActive);

        // If no window is active, nothing is closed.
        activeWindow?.Close();
    }

    #endregion

    /// <summary>
    /// The null-conditional invoke makes raising the event a no-op when nothing is bound.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
