/*
 * WPF-backed service implementations that reach the UI through Application.Current and its main
 * window, each falling back quietly when neither exists. The login presenter runs one
 * SwitchLoginCoordinator at a time and shows its login control in a modal window, driven by the
 * coordinator's show and hide events.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using ZalroRia.AcsBackupTool.Services;
using ZalroRia.Controls;
using ZalroRia.SwitchUtils;

namespace ZalroRia.UI;

public sealed class WpfFolderDialogService : IFolderDialogService
{
    private readonly IFolderBrowseService _folders;

    public WpfFolderDialogService(IFolderBrowseService folders)
    {
        _folders = folders ?? throw new ArgumentNullException(nameof(folders));
    }

    /// <summary>
    /// A dialog opens only with a real owner handle. With no application, no main window, or a
    /// handle that is still zero, Unusable is returned without showing anything.
    /// </summary>
    public Task<FolderBrowseResult> BrowseFolderAsync()
    {
        var window = Application.Current?.MainWindow;
        var owner = window is null
            ? System.IntPtr.Zero
            : new WindowInteropHelper(window).Handle;

        if (owner != System.IntPtr.Zero)
            return _folders.BrowseForDestinationAsync(owner);

        return System.Threading.Tasks.Task.FromResult(FolderBrowseResult.Unusable());
    }
}

public sealed class WpfSwitchLoginPresenter : ISwitchLoginPresenter
{
    private readonly SwitchMonitor _monitor;
    private readonly Func<SwitchLoginUserControl> _createLoginControl;
    private SwitchLoginCoordinator? _coordinator;
    private Window? _window;

    public WpfSwitchLoginPresenter(
        SwitchMonitor monitor,
        Func<SwitchLoginUserControl> createLoginControl)
    {
        _monitor = monitor ?? throw new ArgumentNullException(nameof(monitor));
        _createLoginControl = createLoginControl
            ?? throw new ArgumentNullException(nameof(createLoginControl));
    }

    /// <summary>
    /// A second call while one is running returns false at once. The finally block unsubscribes,
    /// closes any window still open and clears _coordinator, and then the using declaration
    /// disposes the coordinator as the method ends.
    /// </summary>
    public async Task<bool> AuthenticateAsync(string description)
    {
        if (_coordinator is not null)
            return false;

        using var coordinator = new SwitchLoginCoordinator(
            _createLoginControl,
            _monitor,
            nameof(WpfSwitchLoginPresenter));

        try
        {
            _coordinator = coordinator;
            coordinator.ShowLoginRequested += Show;
            coordinator.HideLoginRequested += Hide;
            return await coordinator.ShowLoginAsync(description);
        }
        finally
        {
            coordinator.ShowLoginRequested -= Show;
            coordinator.HideLoginRequested -= Hide;
            Hide(this, EventArgs.Empty);
            _coordinator = null;
        }
    }

    public void Dismiss()
    {
        _coordinator?.DismissActiveOverlay();
    }

    /// <summary>
    /// Ignores senders that are not a SwitchLoginUserControl and requests made while a window is
    /// already open. ShowDialog blocks until the window closes. The main content's prior effect is
    /// captured before blurring and restored afterwards. CancelLoginIfIncomplete runs from both
    /// Closed and finally, so it also runs if ShowDialog throws.
    /// </summary>
    private void Show(object? sender, EventArgs e)
    {
        if (sender is not SwitchLoginUserControl login || _window is not null)
            return;

        var owner = Application.Current?.MainWindow;
        var content = owner?.Content as UIElement;
        var restoreEffect = content?.Effect;

        var window = new Window
        {
            Content = login,
            Owner = owner,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        _window = window;
        window.Closed += (_, _) => login.CancelLoginIfIncomplete();

        try
        {
            LoginPresentationChrome.Blur(content);
            window.ShowDialog();
        }
        finally
        {
            login.CancelLoginIfIncomplete();
            if (content is not null)
                content.Effect = restoreEffect;
            _window = null;
        }
    }

    private void Hide(object? sender, EventArgs e)
    {
        // Closes only a loaded window; closing it ends the ShowDialog call inside Show.
        if (_window?.IsLoaded == true)
            _window.Close();
    }
}

public sealed class WpfUiDispatcher : IUiDispatcher
{
    /// <summary>
    /// A null action throws, and once dispatcher shutdown has started the action is silently
    /// dropped. With no application, or when already on the UI thread, it runs inline; otherwise it
    /// is queued with BeginInvoke and the caller does not wait.
    /// </summary>
    public void Post(System.Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher?.HasShutdownStarted == true)
            return;

        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }
}
