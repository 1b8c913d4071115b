using System.ComponentModel;
using System.Security;
using System.Windows.Input;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils;
using ZalroRia.Telemetry;
using ZalroRia.Utils;
using ZalroRia.Configuration;
using System.Windows;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.ViewModels
{
    /// <summary>
    /// ViewModel for managing the login functionality of the switch control.
    /// </summary>
    public class SwitchLoginViewModel : INotifyPropertyChanged
    {
        private readonly Translations translation = AppInfo.Translation;
        private readonly SwitchMonitor _switchMonitor;
        private readonly SwitchAuthenticator _authenticator;
        private readonly TokenManager _tokenManager;
        private readonly ITelemetryService _telemetry;
        private readonly TaskCompletionSource<bool> _showLoginTaskCompletionSource;
        private CancellationTokenSource _cancellationTokenSource;

        private string _loginPopupTitle;
        private string _loginDescription;
        private string _usernameTitle;
        private string _passwordTitle;
        private string _cancelText;
        private string _loginText;
        private string _errorMessage;
        private bool _isLoggingIn;
        private SecureString _password;
        private bool _isPasswordVisible;
        private bool _rememberMe;

        /// <summary>
        /// Event triggered when the login popup should be closed.
        /// </summary>
        public event EventHandler RequestClose;

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the command to handle login requests.
        /// </summary>
        public ICommand LoginCommand { get; }

        /// <summary>
        /// Gets the command to cancel the login process.
        /// </summary>
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Gets the command to show the password.
        /// </summary>
        public ICommand ShowPasswordCommand { get; }

        /// <summary>
        ///     Gets the command to hide the password.
        /// </summary>
        public ICommand HidePasswordCommand { get; }

        /// <summary>
        /// Gets or sets the title of the login popup.
        /// </summary>
        public string LoginPopupTitle
        {
            get => _loginPopupTitle;
            set
            {
                _loginPopupTitle = value;
                OnPropertyChanged(nameof(LoginPopupTitle));
            }
        }

        /// <summary>
        /// Gets or sets the description of the login process.
        /// </summary>
        public string LoginDescription
        {
            get => _loginDescription;
            set
            {
                _loginDescription = value;
                OnPropertyChanged(nameof(LoginDescription));
            }
        }

        /// <summary>
        /// Gets or sets the title for the username field.
        /// </summary>
        public string UsernameTitle
        {
            get => _usernameTitle;
            set
            {
                _usernameTitle = value;
                OnPropertyChanged(nameof(UsernameTitle));
            }
        }

        /// <summary>
        /// Gets or sets the title for the password field.
        /// </summary>
        public string PasswordTitle
        {
            get => _passwordTitle;
            set
            {
                _passwordTitle = value;
                OnPropertyChanged(nameof(PasswordTitle));
            }
        }

        /// <summary>
        /// Gets or sets the text for the cancel button.
        /// </summary>
        public string CancelText
        {
            get => _cancelText;
            set
            {
                _cancelText = value;
                OnPropertyChanged(nameof(CancelText));
            }
        }

        /// <summary>
        /// Gets or sets the text for the login button.
        /// </summary>
        public string LoginText
        {
            get => _loginText;
            set
            {
                _loginText = value;
                OnPropertyChanged(nameof(LoginText));
            }
        }

        /// <summary>
        /// Gets or sets the error message to display if login fails.
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
            }
        }

        /// <summary>
        /// Gets or sets whether the user is currently logging in.
        /// </summary>
        public bool IsLoggingIn
        {
            get => _isLoggingIn;
            set
            {
                _isLoggingIn = value;
                OnPropertyChanged(nameof(IsLoggingIn));
            }
        }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public SecureString Password
        {
            get => _password;
            set
            {
                _password = value;
                OnPropertyChanged(nameof(Password));
                // PlainPassword is derived from Password, so its bindings are refreshed here too.
                // The login command is requeried because CanLogin depends on the password length.
                OnPropertyChanged(nameof(PlainPassword));
                (LoginCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Gets the plain text password.
        /// </summary>
        public string PlainPassword
        {
            // Returns an empty string when no password is set, otherwise the SecureString's
            // content decoded through NetworkCredential.
            get => Password == null ? string.Empty : new NetworkCredential(string.Empty, Password).Password;
        }

        /// <summary>
        /// Gets or sets whether the password is visible.
        /// </summary>
        public bool IsPasswordVisible
        {
            get => _isPasswordVisible;
            set
            {
                _isPasswordVisible = value;
                OnPropertyChanged(nameof(IsPasswordVisible));
            }
        }

        /// <summary>
        /// Gets or sets whether successful login tokens should be remembered locally.
        /// </summary>
        public bool RememberMe
        {
            get => _rememberMe;
            set
            {
                _rememberMe = value;
                OnPropertyChanged(nameof(RememberMe));
            }
        }

        public string RememberMeText => translation.Login.RememberMe;

        /// <summary>
        /// The remember-me option is shown only on models that support persistent switch login.
        /// </summary>
        public bool IsRememberMeVisible => NvrModel.SupportsPersistentSwitchLogin;

        /// <summary>
        /// Gets TaskCompletionSource that will be completed when the user finishes login popup interaction.
        /// </summary>
        public TaskCompletionSource<bool> ShowLoginTask => _showLoginTaskCompletionSource;

        /// <summary>
        ///     Initializes a new instance of the <see cref="SwitchLoginViewModel" /> class.
        /// </summary>
        /// <param name="switchMonitor">The switch monitor instance.</param>
        /// <param name="authenticator">The authenticator instance.</param>
        /// <param name="tokenManager">The token manager instance.</param>
        /// <param name="telemetryService">The telemetry service instance.</param>
        public SwitchLoginViewModel(SwitchMonitor switchMonitor, SwitchAuthenticator authenticator,
            TokenManager tokenManager, ITelemetryService telemetryService)
        {
            LoginPopupTitle = translation.Login.LoginPopupTitle;
            // The help text is picked once, from the model name at construction.
            LoginDescription = CredentialsHelpText();
            UsernameTitle = translation.Login.Username;
            PasswordTitle = translation.Login.Password;
            CancelText = translation.Common.Cancel;
            LoginText = translation.Login.LoginTitle;

            // The texts above depend only on translations and the recorder model, so they can be
            // set before the injected services are checked.
            _switchMonitor = switchMonitor ?? throw new ArgumentNullException(nameof(switchMonitor));
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            _tokenManager = tokenManager ?? throw new ArgumentNullException(nameof(tokenManager));
            _telemetry = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));

            // Initialize the TaskCompletionSource
            _showLoginTaskCompletionSource = new TaskCompletionSource<bool>();

            // Initialize commands
            LoginCommand = new RelayCommand(async () => await PerformLoginAsync(), CanLogin);
            CancelCommand = new RelayCommand(CancelLogin);
            ShowPasswordCommand = new RelayCommand(() => IsPasswordVisible = true);
            HidePasswordCommand = new RelayCommand(() => IsPasswordVisible = false);
        }

        private string CredentialsHelpText()
        {
            var model = NvrModel.ModelName;

            // Substring matches on the model name pick the help text. The first matching group
            // wins, and unlisted models get the generic text.
            if (model.Contains("TELVONEX S2208 Mk II 4 TB") || model.Contains("TELVONEX S2212 Mk II 6 TB"))
            {
                return translation.SwitchControl.CredentialsTooltipBezel;
            }

            if (model.Contains("TELVONEX S2216 Mk II 8 TB") || model.Contains("TELVONEX S2224 Mk II 12 TB"))
            {
                return translation.SwitchControl.CredentialsTooltipTop;
            }

            return translation.SwitchControl.CredentialsTooltip;
        }

        /// <summary>
        ///     Activates the view model and starts monitoring the switch state.
        /// </summary>
        public void Activate()
        {
            // A weak subscription keeps the monitor from holding this view model alive if
            // Deactivate is never called. The immediate update shows the current state, because no
            // event fires for a state that already holds.
            WeakEventManager<SwitchMonitor, EventArgs>.AddHandler(_switchMonitor, nameof(SwitchMonitor.SwitchStateChanged), OnSwitchStateChanged);
            UpdateOfflineNotice();
        }

        /// <summary>
        ///     Deactivates the view model and stops monitoring the switch state.
        /// </summary>
        public void Deactivate()
        {
            WeakEventManager<SwitchMonitor, EventArgs>.RemoveHandler(_switchMonitor, nameof(SwitchMonitor.SwitchStateChanged), OnSwitchStateChanged);
        }

        /// <summary>
        ///     Performs the login operation asynchronously.
        /// </summary>
        private async Task PerformLoginAsync()
        {
            IsLoggingIn = true;
            // A fresh source for each attempt, so CancelLogin cancels only the attempt currently
            // in flight.
            _cancellationTokenSource = new CancellationTokenSource();
            // Clears the previous outcome, including the offline notice, before the new attempt.
            ErrorMessage = string.Empty;
            try
            {
                (bool isAuthenticated, bool isLockedOut, int lockoutMinutes) = await _authenticator.AuthenticateAsync(
                    "admin",
                    Password,
                    _cancellationTokenSource.Token);

                if (isAuthenticated)
                {
                    if (RememberMe)
                    {
                        // A failure to store or remove the remembered token is only logged. The
                        // login still counts as successful and the popup still closes.
                        if (!_tokenManager.PersistToken())
                        {
                            Log.Warn("Credential Manager could not save the remembered switch token.");
                        }
                    }
                    else if (!_tokenManager.RemovePersistedTokenOnly())
                    {
                        Log.Warn("Credential Manager could not remove the remembered switch token.");
                    }

                    _telemetry.SendEventOrException(
                        _telemetry.CreateTelemetryRecord(
                            TelemetryCategory.SwitchLogin,
                            "LoginSuccess",
                            new TelemetryProperties
                            {
                                [TelemetryProperty.RememberMe] = RememberMe.ToString(),
                            }));
                    // Signal successful login
                    _showLoginTaskCompletionSource.TrySetResult(true);
                    RequestClose?.Invoke(this, EventArgs.Empty);
                }
                else if (isLockedOut)
                {
                    // Get localized time unit
                    var timeUnitsLocalization = new TimeUnitsLocalization();
                    // Converts the lockout duration reported by the switch into localized wording,
                    // which replaces the {LoginBlockedTime} placeholder in the locked-account
                    // text.
                    string localizedTimeUnit = timeUnitsLocalization.GetLocalizedLockoutMessage(lockoutMinutes, LanguageUtils.Language);
                    ErrorMessage = translation.Login.AccountLocked.Replace("{LoginBlockedTime}", localizedTimeUnit);
                    _telemetry.SendEventOrException(
                        _telemetry.CreateTelemetryRecord(
                            TelemetryCategory.SwitchLogin,
                            "LoginLocked"));
                }
                else
                {
                    ErrorMessage = translation.Login.IncorrectPassword;
                    _telemetry.SendEventOrException(
                        _telemetry.CreateTelemetryRecord(
                            TelemetryCategory.SwitchLogin,
                            "LoginFailure"));
                }
            }
            catch (OperationCanceledException)
            {
                ErrorMessage = translation.Login.LoginCanceled;
            }
            catch
            {
                ErrorMessage = translation.Login.LoginError;
            }
            finally
            {
                // Runs on every path, so the login button is re-enabled after success, failure or
                // exception.
                IsLoggingIn = false;
                (LoginCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        ///     Determines whether the login command can execute.
        /// </summary>
        /// <returns><c>true</c> if the login command can execute; otherwise, <c>false</c>.</returns>
        private bool CanLogin()
        {
            // Login is allowed only while the switch is online, no attempt is running and the
            // password is non-empty. A null Password makes the comparison false.
            return _switchMonitor.IsOnline && !IsLoggingIn && Password?.Length > 0;
        }

        /// <summary>
        ///     Cancels the login operation.
        /// </summary>
        public void CancelLogin()
        {
            // The token source is null until the first login attempt, hence the null-conditional.
            _cancellationTokenSource?.Cancel();
            // Completes the task with false so the awaiting caller sees the login as declined.
            // This has no effect if a successful login already completed it.
            _showLoginTaskCompletionSource.TrySetResult(false);
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Event handler for switch state changes.
        /// </summary>
        private void OnSwitchStateChanged(object sender, EventArgs e)
        {
            // The handler is marshalled to the UI dispatcher so the error text and command state
            // change there, not on the raising thread.
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    UpdateOfflineNotice();
                    (LoginCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }));
        }

        private void UpdateOfflineNotice()
        {
            // While offline, the offline notice replaces any other message.
            if (!_switchMonitor.IsOnline)
            {
                ErrorMessage = translation.SwitchControl.SwitchUnavailable;
                return;
            }

            // When back online, only the offline notice is cleared. A wrong-password or lockout
            // message from an earlier attempt stays visible.
            if (ErrorMessage == translation.SwitchControl.SwitchUnavailable)
            {
                ErrorMessage = string.Empty;
            }
        }

        /// <summary>
        ///     Raises the <see cref="PropertyChanged" /> event.
        /// </summary>
        /// <param name="name">The name of the property that changed.</param>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
