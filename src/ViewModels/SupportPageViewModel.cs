/*
 * Backs the support page: it picks a manual location on activation, forwards activation to the
 * embedded system report, and opens the manual, product and contact links through the shell. A
 * failed open is logged and reported in an error dialog instead of propagating.
 */
using ZalroRia.Support;
using ZalroRia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalroRia.ViewModels;

public partial class SupportPageViewModel : ObservableObject
{
    private readonly INetworkConnectivityService _connectivity;
    private readonly IShellService _shell;
    private readonly IFileSystemService _files;
    private readonly IUserDialogService _dialogs;

    public SupportPageViewModel(
        SystemReportViewModel report,
        SupportPageContent content,
        INetworkConnectivityService connectivity,
        IShellService shell,
        IFileSystemService files,
        IUserDialogService dialogs,
        SupportPageUiState state)
    {
        Report = report ?? throw new System.ArgumentNullException(nameof(report));
        Content = content ?? throw new System.ArgumentNullException(nameof(content));
        State = state ?? throw new System.ArgumentNullException(nameof(state));
        _connectivity = connectivity ?? throw new System.ArgumentNullException(nameof(connectivity));
        _shell = shell ?? throw new System.ArgumentNullException(nameof(shell));
        _files = files ?? throw new System.ArgumentNullException(nameof(files));
        _dialogs = dialogs ?? throw new System.ArgumentNullException(nameof(dialogs));
    }

    public SystemReportViewModel Report { get; }
    public SupportPageContent Content { get; }
    public SupportPageUiState State { get; }

    /// <summary>
    /// Null when no manual is reachable; changes raise CanOpenManual and refresh OpenManualCommand
    /// through the toolkit attributes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenManualCommand))]
    [NotifyPropertyChangedFor(nameof(CanOpenManual))]
    private string? _manualPath;

    public bool CanOpenManual => !string.IsNullOrEmpty(ManualPath);

    public void Activate()
    {
        // Re-evaluated on each activation: the online URL when connected, otherwise the offline
        // file only if it exists, otherwise null, which disables OpenManual.
        ManualPath = _connectivity.IsInternetAvailable
            ? Content.OnlineManualUrl
            : _files.FileExists(Content.OfflineManualPath) ? Content.OfflineManualPath : null;
        Report.Activate();
    }

    /// <summary>
    /// Leaves ManualPath as last computed; only the report is deactivated.
    /// </summary>
    public void Deactivate() => Report.Deactivate();

    [RelayCommand(CanExecute = nameof(CanOpenManual))]
    private void OpenManual() => Open(ManualPath);

    /// <summary>
    /// The product and contact commands have no CanExecute, so they are always enabled.
    /// </summary>
    [RelayCommand]
    private void OpenProduct() => Open(Content.ProductUrl);

    [RelayCommand]
    private void OpenContact() => Open(Content.ContactUrl);

    private void Open(string? path)
    {
        // Any exception from the shell is caught so a failed open shows a dialog instead of
        // escaping the command.
        try { _shell.Open(path); }
        catch (System.Exception ex)
        {
            Log.Warn($"SupportPage: Could not open a link.\n{ex}");
            _dialogs.ShowError(Content.Translation.SystemReport.LinkOpenFailed, Content.Translation.Common.Error);
        }
    }
}
