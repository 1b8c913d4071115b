/*
 * Backs the settings page: each user action (update preference, telemetry, update check, logout,
 * wizard restart) calls into ISettingsPageActions and turns its result or exception into a
 * translated message. Activate and Deactivate bracket the page's live period; they subscribe to
 * and detach from network and switch-state events, and every post-await or post-dialog step checks
 * _active before writing page state. Each action sets a busy flag that its CanX property reads,
 * then calls NotifyCommands so bound controls and the generated commands re-query availability.
 */
using System;
using System.Threading.Tasks;
using ZalroRia.Settings;
using ZalroRia.UI;
using ZalroRia.Utils;
using ZalroRia.Utils.UpdateServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalroRia.ViewModels;

public partial class SettingsPageViewModel : ObservableObject
{
    private readonly ISettingsPageActions _actions;
    private readonly INetworkConnectivityService _network;
    private readonly IWizardRestartConfirmation _confirmation;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// True only between Activate and Deactivate; every CanX property requires it, so all commands
    /// are disabled while the page is inactive.
    /// </summary>
    private bool _active;
    /// <summary>
    /// The next four flags mark an action in progress and block a second start of that same action.
    /// </summary>
    private bool _checking;
    private bool _settingTelemetry;
    private bool _loggingOut;
    private bool _restarting;

    public SettingsPageViewModel(
        SettingsPageContent content,
        SettingsPageUiState state,
        ISettingsPageActions actions,
        INetworkConnectivityService network,
        IWizardRestartConfirmation confirmation,
        IUiDispatcher dispatcher)
    {
        Content = content ?? throw new ArgumentNullException(nameof(content));
        State = state ?? throw new ArgumentNullException(nameof(state));
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
        _network = network ?? throw new ArgumentNullException(nameof(network));
        _confirmation = confirmation ?? throw new ArgumentNullException(nameof(confirmation));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    public SettingsPageContent Content { get; }
    public SettingsPageUiState State { get; }
    public bool CanEditUpdates => _active;
    public bool CanEditTelemetry => _active && !_settingTelemetry;
    public bool CanCheckNow => _active && _network.IsInternetAvailable && !_checking;
    public bool CanLogout => _active && Content.SupportsSwitchAccount && !_loggingOut && _actions.CanLogout;
    public bool CanRestart => _active && Content.IsWizardSupported && !_restarting;

    public void Activate()
    {
        // Guards against double subscription: a second Activate without Deactivate would otherwise
        // attach each handler twice.
        if (_active) return;
        _active = true;
        _network.InternetAvailabilityChanged += OnNetworkChanged;
        _actions.SwitchStateChanged += OnSwitchStateChanged;
        // Reloads stored values on every activation, so the page reflects changes made elsewhere
        // while it was hidden.
        ReloadUpdatePreference();
        AllowTelemetry = _actions.IsTelemetryAllowed;
        UpdateMessage = _network.IsInternetAvailable
            ? string.Empty
            : Content.Translation.UpdateControls.NoInternet;
        NotifyCommands();
    }

    public void Deactivate()
    {
        // Detaches the handlers that Activate attached; a repeated call is ignored so handlers are
        // not removed twice.
        if (!_active) return;
        _active = false;
        _network.InternetAvailabilityChanged -= OnNetworkChanged;
        _actions.SwitchStateChanged -= OnSwitchStateChanged;
        NotifyCommands();
    }

    private void ReloadUpdatePreference()
    {
        // A read failure is logged and shown as a message instead of propagating, leaving the
        // toggle at its previous value.
        try
        {
            AlwaysCheckForUpdates = _actions.AlwaysCheckForUpdates;
            SettingsMessage = string.Empty;
        }
        catch (Exception ex)
        {
            Log.Warn($"Settings: update preference could not be read ({ex.GetType().Name}).");
            SettingsMessage = Content.Translation.SettingsPage.SettingsReadFailed;
        }
    }

    /// <summary>
    /// Marshals onto the UI dispatcher and ignores the event's argument, re-reading
    /// IsInternetAvailable when the posted work runs.
    /// </summary>
    private void OnNetworkChanged(object? sender, bool available)
        => _dispatcher.Post(() =>
        {
            // The post may run after Deactivate, so stale callbacks must not touch the page.
            if (!_active) return;
            UpdateMessage = _network.IsInternetAvailable
                ? string.Empty
                : Content.Translation.UpdateControls.NoInternet;
            NotifyCommands();
        });

    private void OnSwitchStateChanged(object? sender, EventArgs e)
        => _dispatcher.Post(() => { if (_active) NotifyCommands(); });

    [ObservableProperty]
    private bool _alwaysCheckForUpdates;

    [ObservableProperty]
    private string _settingsMessage = string.Empty;

    [ObservableProperty]
    private string _updateMessage = string.Empty;

    [ObservableProperty]
    private bool _allowTelemetry;

    [ObservableProperty]
    private string _telemetryMessage = string.Empty;

    [ObservableProperty]
    private string _logoutMessage = string.Empty;

    [ObservableProperty]
    private string _restartMessage = string.Empty;

    [RelayCommand(CanExecute = nameof(CanEditUpdates))]
    public void SetAlwaysCheckForUpdates(bool value)
    {
        // Re-checks the guard because the method is public and can be called directly, not only
        // through the command.
        if (!CanEditUpdates) return;

        SettingsMessage = string.Empty;
        try
        {
            _actions.AlwaysCheckForUpdates = value;
            // The backing property is updated only after the store accepts the value, so on
            // failure it keeps the old setting.
            AlwaysCheckForUpdates = value;
        }
        catch (Exception ex)
        {
            Log.Warn($"Settings: update preference could not be saved ({ex.GetType().Name}).");
            SettingsMessage = Content.Translation.SettingsPage.SettingsSaveFailed;
        }
        // Raised unconditionally: the generated setter stays silent when the value is unchanged,
        // so without this a toggle the user flipped would not snap back after a failed save.
        OnPropertyChanged(nameof(AlwaysCheckForUpdates));
    }

    [RelayCommand(CanExecute = nameof(CanEditTelemetry))]
    public async Task SetTelemetryAllowedAsync(bool allowed)
    {
        if (!CanEditTelemetry) return;

        // Optimistic update: the toggle shows the requested value at once while the flag disables
        // further edits.
        _settingTelemetry = true;
        AllowTelemetry = allowed;
        TelemetryMessage = string.Empty;
        NotifyCommands();
        try
        {
            await _actions.SetTelemetryAllowedAsync(allowed);
        }
        catch (Exception ex)
        {
            Log.Warn($"Settings: telemetry preference failed ({ex.GetType().Name}).");
            TelemetryMessage = Content.Translation.SettingsPage.TelemetryNotSaved;
        }
        finally
        {
            _settingTelemetry = false;
            // Reads back the stored value, so after a failure the toggle returns to what was
            // actually saved.
            AllowTelemetry = _actions.IsTelemetryAllowed;
            NotifyCommands();
        }
    }

    [RelayCommand(CanExecute = nameof(CanCheckNow))]
    public async Task CheckNowAsync()
    {
        if (!CanCheckNow) return;

        _checking = true;
        UpdateMessage = string.Empty;
        NotifyCommands();
        try
        {
            // The page may have been deactivated during this await, hence the _active checks
            // before writing messages below.
            UpdateCheckResult result = await _actions.CheckForUpdatesAsync();
            // An available update is presented instead of a message; any result other than Offline
            // or UpToDate falls to the generic failure text.
            if (result == UpdateCheckResult.Available) ShowUpdate();
            else if (_active) UpdateMessage = result switch
            {
                UpdateCheckResult.Offline => Content.Translation.UpdateControls.NoInternet,
                UpdateCheckResult.UpToDate => Content.Translation.UpdateControls.NoUpdateAvailable,
                _ => Content.Translation.SettingsPage.UpdateCheckFailed
            };
        }
        catch (Exception ex)
        {
            Log.Warn($"Settings: update check failed ({ex.GetType().Name}).");
            if (_active) UpdateMessage = Content.Translation.SettingsPage.UpdateCheckFailed;
        }
        finally
        {
            _checking = false;
            NotifyCommands();
        }
    }

    private void ShowUpdate()
    {
        try
        {
            _actions.ShowUpdate();
            // Re-reads the update preference after presentation so the toggle matches the stored
            // value.
            if (_active) ReloadUpdatePreference();
        }
        catch (Exception ex)
        {
            Log.Warn($"Settings: update presentation failed ({ex.GetType().Name}).");
            if (_active) UpdateMessage = Content.Translation.SettingsPage.UpdatePresentationFailed;
        }
    }

    [RelayCommand(CanExecute = nameof(CanLogout))]
    public void Logout()
    {
        if (!CanLogout) return;

        _loggingOut = true;
        NotifyCommands();
        try
        {
            // A false return means logout ran but credentials were not removed, which is reported
            // with the same message as an exception.
            LogoutMessage = _actions.Logout()
                ? string.Empty
                : Content.Translation.SettingsPage.LogoutCredentialsRemain;
        }
        catch (Exception ex)
        {
            Log.Warn($"Settings: logout failed ({ex.GetType().Name}).");
            LogoutMessage = Content.Translation.SettingsPage.LogoutCredentialsRemain;
        }
        finally
        {
            _loggingOut = false;
            NotifyCommands();
        }
    }

    [RelayCommand(CanExecute = nameof(CanRestart))]
    public void RerunWizard()
    {
        if (!CanRestart) return;

        _restarting = true;
        bool wizardIsOpening = false;
        RestartMessage = string.Empty;
        NotifyCommands();
        try
        {
            // Confirm may block on a dialog, and the page can be deactivated before it returns;
            // the early return still runs the finally block and clears _restarting. A result that
            // is neither OwnerUnavailable nor Confirmed leaves no message.
            WizardRestartConfirmation confirmation = _confirmation.Confirm();
            if (!_active) return;
            if (confirmation == WizardRestartConfirmation.OwnerUnavailable)
                RestartMessage = Content.Translation.SettingsPage.ParentWindowNotFound;
            else if (confirmation == WizardRestartConfirmation.Confirmed)
            {
                _actions.RestartWizard();
                wizardIsOpening = true;
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Settings: wizard restart failed ({ex.GetType().Name}).");
            RestartMessage = Content.Translation.SettingsPage.RestartFailed;
        }
        finally
        {
            // Once the wizard is opening, _restarting stays true so CanRestart remains false and a
            // second restart cannot be started from this page.
            if (!wizardIsOpening) _restarting = false;
            NotifyCommands();
        }
    }

    /// <summary>
    /// The CanX properties are computed, so their change notifications must be raised by hand, and
    /// each generated command must re-query its CanExecute.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanEditUpdates));
        OnPropertyChanged(nameof(CanEditTelemetry));
        OnPropertyChanged(nameof(CanCheckNow));
        OnPropertyChanged(nameof(CanLogout));
        OnPropertyChanged(nameof(CanRestart));
        SetAlwaysCheckForUpdatesCommand.NotifyCanExecuteChanged();
        SetTelemetryAllowedCommand.NotifyCanExecuteChanged();
        CheckNowCommand.NotifyCanExecuteChanged();
        LogoutCommand.NotifyCanExecuteChanged();
        RerunWizardCommand.NotifyCanExecuteChanged();
    }
}
