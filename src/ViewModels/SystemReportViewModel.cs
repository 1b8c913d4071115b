/*
 * Backs a page that writes a system report file to a chosen folder, with switch logs as an option.
 * The file name, the automatic-name flag and the preparation phase are kept in a
 * SystemReportUiState passed in from outside and read at construction. Activate subscribes to the
 * report service, the switch service and that state, then starts a one-time prefill of the name
 * from the serial number. Deactivate unsubscribes. RefreshState is the single place that
 * recomputes busy flags, locks the name while a report is being prepared and re-queries all three
 * commands. Generation validates input, moves through the preparation phases, authenticates the
 * switch if needed, sets the final name, calls the service and reveals the file.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZalroRia.AcsBackupTool.Services;
using ZalroRia.Configuration;
using ZalroRia.Support;
using ZalroRia.UI;
using ZalroRia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalroRia.ViewModels;

public partial class SystemReportViewModel : ObservableObject
{
    private readonly ISystemReportService _reports;
    private readonly ISupportSwitchService _switch;
    private readonly IShellService _shell;
    private readonly IFileSystemService _files;
    private readonly IFolderDialogService _folders;
    private readonly IUserDialogService _dialogs;
    private readonly IUiDispatcher _dispatcher;
    private readonly SystemReportUiState _state;
    /// <summary>
    /// Captured once per instance, so the unresolved name and the prefilled name share the same
    /// timestamp.
    /// </summary>
    private readonly string _timestamp = DateTime.Now.ToString("yyyyMMdd_HH-mm-ss");
    /// <summary>
    /// Once true, the serial-number prefill no longer overwrites the name.
    /// </summary>
    private bool _hasFrozenReportName;
    /// <summary>
    /// Lets OnFileNameChanged tell assignments made in code apart from user edits.
    /// </summary>
    private bool _settingFileNameFromCode;
    private bool _active;
    private bool _browsing;
    private bool _authenticating;
    /// <summary>
    /// Cached so that repeated Activate calls run the prefill only once per instance.
    /// </summary>
    private Task? _initialization;
    /// <summary>
    /// An int so Interlocked can use it. It is 1 while a generation runs and 0 otherwise.
    /// </summary>
    private int _generating;

    public SystemReportViewModel(
        ISystemReportService reports,
        ISupportSwitchService switchService,
        IShellService shell,
        IFileSystemService files,
        IFolderDialogService folders,
        IUserDialogService dialogs,
        IUiDispatcher dispatcher,
        SupportPageContent content,
        SystemReportUiState state)
    {
        _reports = reports ?? throw new ArgumentNullException(nameof(reports));
        _switch = switchService ?? throw new ArgumentNullException(nameof(switchService));
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _files = files ?? throw new ArgumentNullException(nameof(files));
        _folders = folders ?? throw new ArgumentNullException(nameof(folders));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        Content = content ?? throw new ArgumentNullException(nameof(content));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        // The stored name is kept if a preparation or a run is in progress, or if the user typed
        // it. Otherwise the name is rebuilt.
        _hasFrozenReportName = _state.ReportFileName != null &&
                               (IsPreparing || _reports.IsRunning || !_state.IsReportFileNameAutomatic);
        // A rebuilt name is automatic; a kept name keeps its stored automatic flag.
        SetFileName(
            _hasFrozenReportName ? _state.ReportFileName! : UnresolvedFileName,
            !_hasFrozenReportName || _state.IsReportFileNameAutomatic);
        FolderPath = files.DocumentsPath;
        RefreshState();
    }

    public SupportPageContent Content { get; }
    public SystemReportUiState State => _state;

    public bool SupportsSwitchLogs => _switch.IsSupported;
    /// <summary>
    /// Any of these in progress blocks editing, browsing and generating.
    /// </summary>
    public bool CanEdit => !IsPreparing && !IsBusy && !_authenticating && !_browsing && Volatile.Read(ref _generating) == 0;
    public bool CanIncludeSwitchLogs => CanEdit && SupportsSwitchLogs && _switch.IsOnline;
    private bool IsPreparing => _state.PreparationPhase != ReportPreparationPhase.None;

    /// <summary>
    /// Built with a null serial number, as a placeholder until the prefill resolves one.
    /// </summary>
    private string UnresolvedFileName => ServerReportManager.CreateDefaultReportBaseName(_timestamp, null);

    [ObservableProperty] private string _fileName;
    [ObservableProperty] private string _folderPath;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isSwitchUnavailable;

    /// <summary>
    /// A user edit turns off automatic naming, so generation keeps the typed name instead of
    /// building a new one.
    /// </summary>
    partial void OnFileNameChanged(string value)
    {
        if (!_settingFileNameFromCode)
            _state.IsReportFileNameAutomatic = false;
    }

    /// <summary>
    /// The flag is written first, and the guard stops the change handler from clearing it. The
    /// finally block resets the guard even if a change handler throws.
    /// </summary>
    private void SetFileName(string fileName, bool isAutomatic)
    {
        _state.IsReportFileNameAutomatic = isAutomatic;
        _settingFileNameFromCode = true;
        try
        {
            FileName = fileName;
        }
        finally
        {
            _settingFileNameFromCode = false;
        }
    }

    /// <summary>
    /// Calling it twice would otherwise subscribe the handlers twice.
    /// </summary>
    public void Activate()
    {
        if (_active)
            return;

        _active = true;
        _reports.StateChanged += OnStateChanged;
        _switch.StateChanged += OnStateChanged;
        _state.PropertyChanged += OnUiStateChanged;
        RefreshState();
        // Fire-and-forget call; InitializeAsync returns the cached task, so the prefill starts
        // only once.
        _ = InitializeAsync();
    }

    public void Deactivate()
    {
        if (!_active)
            return;

        _active = false;
        _reports.StateChanged -= OnStateChanged;
        _switch.StateChanged -= OnStateChanged;
        _state.PropertyChanged -= OnUiStateChanged;
    }

    public Task InitializeAsync() =>
        _initialization ??= PrefillFileNameAsync();

    private async Task PrefillFileNameAsync()
    {
        if (_hasFrozenReportName)
            return;

        try
        {
            var sn = await _reports.ResolveSerialNumberAsync().ConfigureAwait(true);
            // The state is checked again after the await, because the user may have typed a name
            // or started a report in the meantime.
            if (!_hasFrozenReportName &&
                !IsPreparing &&
                !_reports.IsRunning &&
                _state.IsReportFileNameAutomatic)
            {
                SetFileName(ServerReportManager.CreateDefaultReportBaseName(_timestamp, sn), isAutomatic: true);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"SupportPage: Could not prefill the report name: {ex.Message}");
        }
    }

    /// <summary>
    /// Events are posted to the dispatcher. _active is checked again because Deactivate may run
    /// before the posted action does.
    /// </summary>
    private void OnStateChanged(object? sender, EventArgs e)
    {
        _dispatcher.Post(() =>
        {
            if (_active)
                RefreshState();
        });
    }

    private void OnUiStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // && binds tighter than ||, so a ReportFileName change counts only while preparing, and a
        // phase change always counts.
        if (e.PropertyName == nameof(SystemReportUiState.PreparationPhase) ||
            e.PropertyName == nameof(SystemReportUiState.ReportFileName) && IsPreparing)
        {
            OnStateChanged(sender, e);
        }
    }

    private void RefreshState()
    {
        // The Authenticating and Generating phases leave IsBusy false; CanEdit is still false
        // through IsPreparing.
        IsBusy = _state.PreparationPhase == ReportPreparationPhase.ResolvingName || _reports.IsRunning;
        if ((IsPreparing || _reports.IsRunning) && _state.ReportFileName != null)
        {
            _hasFrozenReportName = true;
            SetFileName(_state.ReportFileName, _state.IsReportFileNameAutomatic);
        }

        IsSwitchUnavailable = !_switch.IsOnline;
        // Log inclusion is not cleared while authenticating, because the authentication result
        // sets it.
        if (!_authenticating &&
            _state.PreparationPhase != ReportPreparationPhase.Authenticating &&
            (!SupportsSwitchLogs || !_switch.IsOnline || !_switch.IsAuthenticated))
        {
            _state.IncludeSwitchLogs = false;
        }

        // These are computed properties, so their changes have to be raised by hand.
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanIncludeSwitchLogs));
        BrowseCommand.NotifyCanExecuteChanged();
        GenerateCommand.NotifyCanExecuteChanged();
        UpdateSwitchLogsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanIncludeSwitchLogs))]
    private async Task UpdateSwitchLogsAsync()
    {
        // Only the choice to include logs needs authentication; clearing it does nothing here.
        if (!_state.IncludeSwitchLogs)
            return;
        await AuthenticateSwitchAsync().ConfigureAwait(true);
    }

    private async Task<bool> AuthenticateSwitchAsync()
    {
        // When GenerateReportAsync calls this, the phase is already set. It is then neither
        // replaced nor reset here, and the caller's finally resets it.
        var ownsPreparationPhase = !IsPreparing;
        if (ownsPreparationPhase)
        {
            // Storing the current name lets RefreshState lock it in place while authenticating.
            _state.ReportFileName = FileName;
            _state.PreparationPhase = ReportPreparationPhase.Authenticating;
        }

        _authenticating = true;
        RefreshState();
        try
        {
            var confirmed = await _switch.AuthenticateAsync(Content.Translation.Login.LoginDescriptionSystemReport)
                .ConfigureAwait(true);
            // The logs stay included only if the user confirmed and the switch is still online and
            // authenticated afterwards.
            _state.IncludeSwitchLogs = confirmed && _switch.IsOnline && _switch.IsAuthenticated;
            return _state.IncludeSwitchLogs;
        }
        catch (Exception ex)
        {
            _state.IncludeSwitchLogs = false;
            Log.Warn($"SystemReport: Switch authentication failed.\n{ex}");
            _dialogs.ShowError(Content.Translation.SystemReport.GenerationFailed, Content.Translation.Common.Error);
            return false;
        }
        finally
        {
            _authenticating = false;
            if (ownsPreparationPhase)
                _state.PreparationPhase = ReportPreparationPhase.None;
            RefreshState();
        }
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task BrowseAsync()
    {
        // While the dialog is open, CanEdit is false, so the commands cannot start.
        _browsing = true;
        RefreshState();
        try
        {
            var result = await _folders.BrowseFolderAsync().ConfigureAwait(true);
            if (result.Status == FolderBrowseStatus.Selected)
                FolderPath = result.Selection!.Path;
            else if (result.Status == FolderBrowseStatus.Unusable)
                _dialogs.ShowError(Content.Translation.SystemReport.InvalidFolder, Content.Translation.Common.Error);
        }
        catch (Exception ex)
        {
            Log.Warn($"SystemReport: Folder selection failed ({ex.GetType().Name}).");
            _dialogs.ShowError(Content.Translation.SystemReport.InvalidFolder, Content.Translation.Common.Error);
        }
        finally
        {
            _browsing = false;
            RefreshState();
        }
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task GenerateAsync()
    {
        // CanEdit covers the UI state, and CompareExchange lets only one call through even if two
        // start before the commands re-query.
        if (!CanEdit || Interlocked.CompareExchange(ref _generating, 1, 0) != 0)
            return;
        // The option is read once here, so later changes to the state do not change this run.
        var includeLogs = _state.IncludeSwitchLogs;
        try { await GenerateReportAsync(includeLogs).ConfigureAwait(true); }
        finally
        {
            Interlocked.Exchange(ref _generating, 0);
            RefreshState();
        }
    }

    private async Task GenerateReportAsync(bool includeLogs)
    {
        var fileName = FileName?.Trim();
        var automaticName = _state.IsReportFileNameAutomatic;
        var folder = FolderPath?.Trim();
        if (string.IsNullOrWhiteSpace(fileName) ||
            fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            Log.Debug("SystemReport: Generation rejected because the filename is invalid.");
            _dialogs.ShowError(Content.Translation.SystemReport.InvalidFileName, Content.Translation.Common.Error);
            return;
        }

        if (string.IsNullOrWhiteSpace(folder) || !_files.DirectoryExists(folder))
        {
            Log.Debug("SystemReport: Generation rejected because the destination folder is invalid.");
            _dialogs.ShowError(Content.Translation.SystemReport.InvalidFolder, Content.Translation.Common.Error);
            return;
        }

        // Puts the trimmed name back into the field and marks it as fixed for the rest of the run.
        SetFileName(fileName, automaticName);
        _hasFrozenReportName = true;
        _state.ReportFileName = fileName;
        _state.PreparationPhase = includeLogs
            ? ReportPreparationPhase.GeneratingWithSwitchLogs
            : ReportPreparationPhase.Generating;
        RefreshState();

        try
        {
            // If authentication fails or is declined, no report is made; the finally block resets
            // the phase.
            if (includeLogs && !await AuthenticateSwitchAsync().ConfigureAwait(true))
                return;

            _state.PreparationPhase = ReportPreparationPhase.ResolvingName;
            RefreshState();
            // An automatic name is rebuilt with a fresh timestamp and serial number, so the
            // prefilled name is replaced. A name the user typed is used as it is.
            if (automaticName)
            {
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HH-mm-ss");
                var serialNumber = await _reports.ResolveSerialNumberAsync().ConfigureAwait(true);
                fileName = ServerReportManager.CreateDefaultReportBaseName(timestamp, serialNumber);
            }

            SetFileName(fileName, automaticName);
            _hasFrozenReportName = true;
            _state.ReportFileName = fileName;

            var request = new SystemReportRequest
            {
                FileName = fileName,
                FolderPath = folder,
                IncludeSwitchLogs = includeLogs
            };

            var result = await _reports.GenerateAsync(request).ConfigureAwait(true);

            // The service can return without the logs even though they were asked for; the user
            // gets a warning, not an error.
            if (includeLogs && !result.SwitchLogsIncluded)
            {
                _dialogs.ShowWarning(
                    Content.Translation.SystemReport.SwitchLogsMissing,
                    Content.Translation.SystemReport.Title);
            }

            // A failure here is caught on its own, so a report that was already written is not
            // shown as a failed generation.
            try
            {
                _shell.RevealFile(result.FilePath);
            }
            catch (Exception ex)
            {
                Log.Warn($"SystemReport: Report created, but Explorer could not reveal it.\n{ex}");
                _dialogs.ShowError(Content.Translation.SystemReport.LinkOpenFailed, Content.Translation.Common.Error);
            }
        }
        catch (OperationCanceledException)
        {
            _dialogs.ShowError(Content.Translation.SystemReport.GenerationTimeout, Content.Translation.Common.Error);
        }
        catch (UnauthorizedAccessException)
        {
            Log.Error("SystemReport: Generation failed because access was denied.");
            _dialogs.ShowError(Content.Translation.SystemReport.AccessDenied, Content.Translation.Common.Error);
        }
        catch (Exception ex)
        {
            Log.Error($"SystemReport: Generation failed in the view model.\n{ex}");
            _dialogs.ShowError(Content.Translation.SystemReport.GenerationFailed, Content.Translation.Common.Error);
        }
        finally
        {
            // Runs on every path, including the early return after failed authentication, so the
            // page always leaves the preparing state.
            _state.PreparationPhase = ReportPreparationPhase.None;
            RefreshState();
        }
    }
}
