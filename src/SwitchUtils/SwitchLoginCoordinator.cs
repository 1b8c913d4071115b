using System.Windows;
using ZalroRia.Controls;
using ZalroRia.Utils;

namespace ZalroRia.SwitchUtils;

/// <summary>
/// Composes <see cref="SwitchLoginUserControl"/> with <see cref="SwitchMonitor"/> authentication signals.
/// Ensures login-in-progress state is cleared when showing the login fails or the switch
/// authenticates while the login overlay is active.
/// </summary>
public sealed class SwitchLoginCoordinator : IDisposable
{
    private readonly Func<SwitchLoginUserControl> _createLoginControl;
    private readonly SwitchMonitor _switchMonitor;
    private readonly string _logCategory;
    private SwitchLoginUserControl? _activeLoginControl;

    public SwitchLoginCoordinator(
        Func<SwitchLoginUserControl> createLoginControl,
        SwitchMonitor switchMonitor,
        string logCategory)
    {
        _createLoginControl = createLoginControl ?? throw new ArgumentNullException(nameof(createLoginControl));
        _switchMonitor = switchMonitor ?? throw new ArgumentNullException(nameof(switchMonitor));
        _logCategory = logCategory;
        // This subscription lasts until Dispose, which removes the handler so the monitor does not
        // keep the coordinator alive.
        _switchMonitor.AuthenticationStateChanged += OnAuthenticationStateChanged;
    }

    /// <summary>Raised after the login control is shown and configured.</summary>
    public event EventHandler? ShowLoginRequested;

    /// <summary>Raised when login must be hidden from non-login navigation.</summary>
    public event EventHandler? HideLoginRequested;

    /// <summary>True while <see cref="SwitchLoginUserControl"/> is waiting for during-setup authentication.</summary>
    public bool IsLoginOverlayActive => _activeLoginControl is not null;

    /// <summary>Runs <see cref="SwitchLoginUserControl.ShowLoginAsync"/> and wires cleanup hooks.</summary>
    /// <param name="descriptionPrefix">Prefix applied to the password hint (already parameter-replaced label).</param>
    public async Task<bool> ShowLoginAsync(string descriptionPrefix)
    {
        try
        {
            var loginControl = _createLoginControl();
            // The control is recorded as active before it is shown, so an authentication signal
            // that arrives during the show can still dismiss it.
            _activeLoginControl = loginControl;
            if (loginControl.DataContext is ViewModels.SwitchLoginViewModel viewModel)
            {
                viewModel.LoginDescription = descriptionPrefix + " " + viewModel.LoginDescription;
                // A close from the view model clears the active control and raises the hide event
                // on the dispatcher, whatever thread the close came from.
                viewModel.RequestClose += (_, _) =>
                {
                    _activeLoginControl = null;
                    Application.Current?.Dispatcher?.Invoke(() =>
                        HideLoginRequested?.Invoke(this, EventArgs.Empty));
                };
            }

            ShowLoginRequested?.Invoke(loginControl, EventArgs.Empty);
            var authenticated = await loginControl.ShowLoginAsync();
            return authenticated;
        }
        catch (Exception ex)
        {
            Log.Warn($"{_logCategory}: Error during login: {ex.Message}");
            _activeLoginControl = null;
            return false;
        }
    }

    private void OnAuthenticationStateChanged(object? sender, EventArgs e)
    {
        // Only the transition to authenticated matters, and only while an overlay is showing.
        if (!_switchMonitor.IsAuthenticated || _activeLoginControl is null)
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        // A synchronous Invoke makes the dismissal run on the UI thread before the monitor's event
        // returns.
        dispatcher.Invoke(DismissActiveOverlay);
    }

    /// <summary>Fail-safe UI cleanup when the hosting setup flow ends abnormally.</summary>
    public void DismissActiveOverlay()
    {
        if (_activeLoginControl is null)
        {
            return;
        }

        // The reference is cleared after cancelling, so a second call does nothing.
        _activeLoginControl.CancelLoginIfIncomplete();
        _activeLoginControl = null;
        HideLoginRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _switchMonitor.AuthenticationStateChanged -= OnAuthenticationStateChanged;
    }
}
