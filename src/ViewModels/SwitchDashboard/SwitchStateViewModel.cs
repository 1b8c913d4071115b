using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils;
using ZalroRia.Utils;
using static ZalroRia.Controls.CustomMessageBoxWindow;

namespace ZalroRia.ViewModels.SwitchDashboard
{
    /// <summary>
    /// ViewModel for the Switch State card that handles displaying switch status,
    /// authentication state, and reboot operations with LED indicators.
    /// </summary>
    public class SwitchStateViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Each monitor event and each install-state change triggers a full UpdateUiState pass.
        /// These handlers are attached in the constructor.
        /// </summary>
        private readonly SwitchMonitor _switchMonitor;
        private readonly SwitchAuthenticator _switchAuthenticator;
        private readonly Func<Controls.SwitchLoginUserControl> _createLoginControl;
        private readonly ISwitchInstallState _installState;
        private readonly SwitchLoginCoordinator _loginCoordinator;
        private readonly TokenManager _tokenManager;
        private readonly ISwitchLogoutService _logout;
        private readonly Translations translation = ZalroRia.Configuration.AppInfo.Translation;
        /// <summary>
        /// Changed only through the UiState setter. That setter also clears
        /// _persistedTokenSuppressedSince when the state leaves OnlineNotAuthenticated.
        /// </summary>
        private SwitchUiState _uiState;
        private LedState _currentLed;
        private string _statusMessage = "";
        private bool _isLoginInProgress;
        /// <summary>
        /// Set once an automatic login prompt has been queued. It is cleared only by a
        /// SwitchLoggedOutEventArgs event, so the prompt appears at most once between logouts.
        /// </summary>
        private bool _isLoginPopupSuppressed;
        private bool _isActive;
        /// <summary>
        /// Start of the current persisted-token grace window; null when no window is running.
        /// </summary>
        private DateTime? _persistedTokenSuppressedSince;

        /// <summary>
        /// Gets the content text for the primary action button.
        /// </summary>
        public string PrimaryButtonContent { get; private set; } = "";
        /// <summary>
        /// Gets a value indicating whether the primary action button is enabled.
        /// </summary>
        public bool IsPrimaryButtonEnabled { get; private set; }
        /// <summary>
        /// Gets the command executed when the primary action button is clicked.
        /// </summary>
        public ICommand PrimaryButtonCommand { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the user can logout.
        /// </summary>
        public bool CanLogout => UiState == SwitchUiState.OnlineAuthenticated || _logout.CanLogout;

        /// <summary>
        /// Gets or sets the current UI state of the switch card.
        /// </summary>
        public SwitchUiState UiState
        {
            get => _uiState;
            private set
            {
                if (_uiState != value)
                {
                    _uiState = value;
                    // Leaving the online-but-unauthenticated state allows a new persisted-token
                    // suppression window the next time that state is entered.
                    if (value != SwitchUiState.OnlineNotAuthenticated)
                    {
                        _persistedTokenSuppressedSince = null;
                    }
                    OnPropertyChanged(nameof(UiState));
                    // CanLogout depends on UiState, so it is raised together with it.
                    OnPropertyChanged(nameof(CanLogout));
                }
            }
        }

        /// <summary>
        /// Gets or sets the current LED state indicator.
        /// </summary>
        public LedState CurrentLed
        {
            get => _currentLed;
            private set
            {
                if (_currentLed != value)
                {
                    _currentLed = value;
                    OnPropertyChanged(nameof(CurrentLed));
                }
            }
        }

        /// <summary>
        /// Gets or sets the status message displayed to the user.
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    OnPropertyChanged(nameof(StatusMessage));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the login overlay is currently visible.
        /// </summary>
        public bool IsLoginOverlayActive => _loginCoordinator.IsLoginOverlayActive;

        /// <summary>
        /// Gets the command to retry connection after subnet mismatch or restart.
        /// </summary>
        public ICommand RetryCommand { get; }

        /// <summary>
        /// Gets the command to initiate login with the Switch.
        /// </summary>
        public ICommand LoginCommand { get; }

        /// <summary>
        /// Gets the command to reboot the Switch device.
        /// </summary>
        public ICommand RebootCommand { get; }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occurs when the login overlay should be shown.
        /// </summary>
        public event EventHandler ShowLoginRequested;

        /// <summary>
        /// Occurs when the login overlay should be hidden.
        /// </summary>
        public event EventHandler HideLoginRequested;

        public SwitchStateViewModel(
            SwitchMonitor switchMonitor,
            SwitchAuthenticator switchAuthenticator,
            Func<Controls.SwitchLoginUserControl> createLoginControl,
            ISwitchInstallState installState,
            TokenManager tokenManager,
            ISwitchLogoutService logout)
        {
            _switchMonitor = switchMonitor ?? throw new ArgumentNullException(nameof(switchMonitor));
            _switchAuthenticator = switchAuthenticator ?? throw new ArgumentNullException(nameof(switchAuthenticator));
            _createLoginControl = createLoginControl ?? throw new ArgumentNullException(nameof(createLoginControl));
            _installState = installState ?? throw new ArgumentNullException(nameof(installState));
            _tokenManager = tokenManager ?? throw new ArgumentNullException(nameof(tokenManager));
            _logout = logout ?? throw new ArgumentNullException(nameof(logout));
            // The coordinator's overlay events are re-raised with the original sender, so the host
            // view subscribes only to this view model.
            _loginCoordinator = new SwitchLoginCoordinator(_createLoginControl, _switchMonitor, nameof(SwitchStateViewModel));
            _loginCoordinator.ShowLoginRequested += (s, e) => ShowLoginRequested?.Invoke(s, e);
            _loginCoordinator.HideLoginRequested += (s, e) => HideLoginRequested?.Invoke(s, e);

            _switchMonitor.AuthenticationStateChanged += OnSwitchMonitorChanged;
            _switchMonitor.SwitchStateChanged += OnSwitchMonitorChanged;
            _installState.IsInstallingChanged += OnInstallStateChanged;

            RetryCommand = new RelayCommand(Retry, CanRetry);
            LoginCommand = new RelayCommand(async () => await LoginAsync(), CanLogin);
            RebootCommand = new RelayCommand(async () => await RebootAsync(), CanReboot);

            // Initialize UI state.
            UpdateUiState();
        }

        /// <summary>
        /// Handles state changes from the SwitchMonitor.
        /// Marshals updates to the UI thread.
        /// </summary>
        private void OnSwitchMonitorChanged(object sender, EventArgs e)
        {
            // When explicitly logged out, allow the login dialog to be shown again.
            if (e is SwitchLoggedOutEventArgs)
            {
                _isLoginPopupSuppressed = false;
            }

            // Monitor events may arrive on any thread. Without a WPF Application the update is
            // skipped.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }

            if (dispatcher.CheckAccess())
            {
                UpdateUiState();
            }
            else
            {
                // Invoke blocks the raising thread until the card has been recomputed.
                dispatcher.Invoke(UpdateUiState);
            }
        }

        /// <summary>
        /// Updates the UI state based on the current switch monitor state.
        /// </summary>
        private void UpdateUiState()
        {
            var wrongSubnet = translation?.UpdateControls?.WrongSubnet ?? "Wrong Subnet";
            var retry = translation?.Common?.Retry ?? "Retry";
            var rebooting = translation?.SwitchDashBoard?.Reboot ?? "Rebooting...";
            var reboot = translation?.Wizard?.Reboot ?? "Reboot";
            var discoveryExpired = translation?.SwitchDashBoard?.DiscoveryExpired ?? "Discovery Expired";
            var waitingForSwitch = translation?.SwitchDashBoard?.SwitchUnavailable ?? "Switch Unavailable";
            var login = translation?.Login?.LoginTitle ?? "Login";
            var ready = translation?.SwitchDashBoard?.SwitchReady ?? "Switch Ready";
            var updating = translation?.SwitchDashBoard?.Updating ?? translation?.UpdateControls?.Updating ?? "Updating...";

            // Subnet mismatch takes precedence over every other state and returns early with its
            // own RaiseAllChanged call.
            if (_switchMonitor.IsSubnetMismatch)
            {
                UiState = SwitchUiState.DifferentSubnet;
                CurrentLed = LedState.Yellow;
                StatusMessage = wrongSubnet;
                PrimaryButtonContent = retry;
                IsPrimaryButtonEnabled = true;
                PrimaryButtonCommand = RetryCommand;
                RaiseAllChanged();
                return;
            }

            // Rebooting is checked before the online flags, so a switch that is rebooting never
            // shows as offline or unauthenticated.
            if (_switchMonitor.IsRebooting)
            {
                UiState = SwitchUiState.Rebooting;
                StatusMessage = rebooting;
                CurrentLed = LedState.YellowBlinking;
                PrimaryButtonContent = reboot;
                IsPrimaryButtonEnabled = false;
                PrimaryButtonCommand = RebootCommand;
            }
            else if (!_switchMonitor.IsOnline)
            {
                if (_switchMonitor.IsDetectionExpired)
                {
                    UiState = SwitchUiState.Offline;
                    StatusMessage = discoveryExpired;
                    CurrentLed = LedState.Yellow;
                    PrimaryButtonContent = retry;
                    IsPrimaryButtonEnabled = true;
                    PrimaryButtonCommand = RetryCommand;
                }
                else
                {
                    UiState = SwitchUiState.Offline;
                    StatusMessage = waitingForSwitch;
                    CurrentLed = LedState.YellowBlinking;
                    // The Login label is shown, but the button is disabled until the switch comes
                    // back online.
                    PrimaryButtonContent = login;
                    IsPrimaryButtonEnabled = false;
                    PrimaryButtonCommand = LoginCommand;
                }
            }
            else if (!_switchMonitor.IsAuthenticated)
            {
                UiState = SwitchUiState.OnlineNotAuthenticated;
                StatusMessage = _installState.IsInstalling ? updating : ready;
                CurrentLed = LedState.Green;
                PrimaryButtonContent = login;
                // The button stays disabled while a login is running. LoginAsync recomputes it
                // when the login finishes.
                IsPrimaryButtonEnabled = !_isLoginInProgress;
                PrimaryButtonCommand = LoginCommand;
                // Must run after UiState is assigned, because TryAutoLogin checks that UiState is
                // OnlineNotAuthenticated.
                TryAutoLogin();
            }
            else
            {
                UiState = SwitchUiState.OnlineAuthenticated;
                StatusMessage = _installState.IsInstalling ? updating : ready;
                CurrentLed = LedState.Green;
                PrimaryButtonContent = reboot;
                IsPrimaryButtonEnabled = true;
                PrimaryButtonCommand = RebootCommand;
                // Closes any login overlay that is still open once the monitor reports the switch
                // as authenticated.
                _loginCoordinator.DismissActiveOverlay();
            }

            // The PrimaryButton* properties have setters that raise no notifications, so this call
            // is their only change notification.
            RaiseAllChanged();
        }

        #region Commands and Actions

        /// <summary>
        /// Determines whether the retry command can execute.
        /// </summary>
        private bool CanRetry()
        {
            return UiState == SwitchUiState.Offline || UiState == SwitchUiState.DifferentSubnet;
        }

        /// <summary>
        /// Executes the retry action to clear reboot state and attempt reconnection.
        /// </summary>
        private void Retry()
        {
            try
            {
                // Exceptions are logged and not rethrown because this runs from a command.
                _switchMonitor.ClearRebootAndRestart();
            }
            catch (Exception ex)
            {
                Log.Warn($"Error during retry: {ex.Message}");
            }
        }

        /// <summary>
        /// Called by the host view when it becomes active (e.g. tab selected).
        /// Triggers auto-login if appropriate.
        /// </summary>
        public void Activate()
        {
            _isActive = true;
            // Lets a card that is already unauthenticated prompt as soon as its tab becomes
            // active, without waiting for the next monitor event.
            TryAutoLogin();
        }

        /// <summary>
        /// Called by the host view when it becomes inactive (e.g. tab deselected
        /// or view closed).
        /// </summary>
        public void Deactivate()
        {
            _isActive = false;
        }

        /// <summary>
        /// Attempts to automatically show the login dialog when the switch becomes
        /// online but not authenticated, unless the popup has been suppressed or a
        /// login operation is already in progress.
        /// </summary>
        private void TryAutoLogin()
        {
            // Do not show the login popup if the host window/tab is not active.
            if (!_isActive)
            {
                return;
            }

            if (_isLoginPopupSuppressed || _isLoginInProgress)
            {
                return;
            }

            // Only auto-trigger login when the switch is online but not authenticated.
            if (UiState != SwitchUiState.OnlineNotAuthenticated)
            {
                return;
            }

            // Temporarily suppress auto-login when a persisted token exists, giving
            // a login with that token a grace period before the user is prompted
            // for credentials.
            if (_tokenManager.HasPersistedToken())
            {
                var now = DateTime.UtcNow;

                // On the first unauthenticated state while a persisted token exists,
                // record when we started suppressing.
                if (_persistedTokenSuppressedSince == null)
                {
                    _persistedTokenSuppressedSince = now;
                }

                var elapsed = now - (_persistedTokenSuppressedSince ?? now);

                // During the grace window, suppress the login popup entirely.
                if (elapsed < PersistedTokenLoginGracePeriod)
                {
                    return;
                }
            }

            // After the persisted-token grace period (or when there is no persisted
            // token), allow the login dialog to appear once for this unauthenticated
            // state. Reset the grace timer so that the next transition into a suppressed
            // persisted-token state starts a fresh window.
            _persistedTokenSuppressedSince = null;
            // Set before dispatching, so repeated state updates cannot queue a second login.
            _isLoginPopupSuppressed = true;

            // Trigger login on the UI thread to ensure that the login control and
            // dialog are constructed on the correct thread.
            System.Windows.Application.Current?.Dispatcher?.InvokeAsync(
                async () => await LoginAsync(),
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Determines whether the login command can execute.
        /// </summary>
        private bool CanLogin()
        {
            return UiState == SwitchUiState.OnlineNotAuthenticated && !_isLoginInProgress;
        }

        /// <summary>
        /// Executes the login action by showing the login control.
        /// </summary>
        private async Task LoginAsync()
        {
            // Set first so that CanLogin and TryAutoLogin reject a second login while the overlay
            // is open.
            _isLoginInProgress = true;
            (LoginCommand as RelayCommand)?.RaiseCanExecuteChanged();
            IsPrimaryButtonEnabled = false;
            OnPropertyChanged(nameof(IsPrimaryButtonEnabled));

            try
            {
                var msg = translation?.Login?.LoginDescriptionDashboard ?? "Authentication required to view the data on this page.";
                await _loginCoordinator.ShowLoginAsync(msg);
            }
            catch (Exception ex)
            {
                Log.Warn($"Error during login: {ex.Message}");
            }
            finally
            {
                // The flag is reset on the UI thread and the card is recomputed, which restores
                // the correct button for whatever state the switch has reached.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher != null)
                {
                    if (dispatcher.CheckAccess())
                    {
                        _isLoginInProgress = false;
                        (LoginCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        UpdateUiState();
                    }
                    else
                    {
                        dispatcher.Invoke(() =>
                        {
                            _isLoginInProgress = false;
                            (LoginCommand as RelayCommand)?.RaiseCanExecuteChanged();
                            UpdateUiState();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether the reboot command can execute.
        /// </summary>
        private bool CanReboot()
        {
            // Reboot is blocked while an install is running, so OnInstallStateChanged must refresh
            // this command.
            return UiState == SwitchUiState.OnlineAuthenticated && !_installState.IsInstalling;
        }

        /// <summary>
        /// Handles install state changes on the UI thread.
        /// </summary>
        private void OnInstallStateChanged(object sender, EventArgs e)
        {
            // Synchronous marshal to the UI thread. This does nothing when no WPF Application
            // exists.
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                (RebootCommand as RelayCommand)?.RaiseCanExecuteChanged();
                UpdateUiState();
            });
        }

        /// <summary>
        /// Executes the reboot action after user confirmation.
        /// </summary>
        private async Task RebootAsync()
        {
            try
            {
                var rebootPromptMessage = translation?.SwitchDashBoard?.RebootPrompt ?? "Are you sure you want to reboot?";
                var warningTitle = translation?.Common?.Warning ?? "Warning";
                // The prompt is modal, so the reboot call starts only after the user answers Yes.
                if (UIManager.MessageBox(rebootPromptMessage, warningTitle, MessageBoxButton.YesNo,
                        CustomMessageBoxWindow.MessageBoxIcon.Warning) == MessageBoxResult.Yes)
                {
                    // After this await the code may continue on a pool thread, and only logging
                    // runs there. A failed reboot is logged only. Any change in card state comes
                    // from monitor events.
                    if (!await _switchAuthenticator.RebootAsync(CancellationToken.None).ConfigureAwait(false))
                    {
                        Log.Warn("Reboot command did not succeed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Error during reboot: {ex.Message}");
            }
        }

        /// <summary>
        /// Logs out the current user.
        /// </summary>
        public void Logout()
        {
            _logout.Logout();
        }
        #endregion

        #region PropertyChanged

        /// <summary>
        /// Raises PropertyChanged for all properties that may have changed.
        /// </summary>
        private void RaiseAllChanged()
        {
            OnPropertyChanged(nameof(UiState));
            OnPropertyChanged(nameof(StatusMessage));
            OnPropertyChanged(nameof(CurrentLed));
            OnPropertyChanged(nameof(PrimaryButtonContent));
            OnPropertyChanged(nameof(IsPrimaryButtonEnabled));
            OnPropertyChanged(nameof(PrimaryButtonCommand));
            OnPropertyChanged(nameof(CanLogout));

            (RetryCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (LoginCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (RebootCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Raises the PropertyChanged event for the specified property.
        /// </summary>
        /// <param name="propertyName">The name of the property that changed.</param>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Grace period, counted from when suppression started, during which
        /// automatic login popups are suppressed when a persisted token exists.
        /// </summary>
        private static readonly TimeSpan PersistedTokenLoginGracePeriod = TimeSpan.FromSeconds(60);
    }
}
