/*
 * A WPF login panel that collects a username and password for switch authorization, shows progress
 * and errors, and stores the returned token in static state. A login click, or Return in the
 * password box, checks both fields, subscribes to the static SwitchStateChanged event and awaits
 * AuthorizeSwitch with the password copied into a read-only SecureString. Assigning a different
 * CurrentState raises that event, and LoginProgess maps the state onto the controls. On Completed,
 * Error or Failed the handler unsubscribes itself.
 */
using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Telvonex.UI.Components.Controls;
using ZalroRia;
using static ZalroRia.App;
using ZalroRia.SwitchUtils;
using System.Windows.Input;

namespace Telvonex.NVR.Componets
{
    public partial class SwitchLoginUserControl : UserControl
    {
        /// <summary>
        /// Shared by every instance; the CurrentState setter writes it and raises the event, and
        /// LoginProgess reads it.
        /// </summary>
        public static SwitchAuthorizationState authorizationState;
        private readonly Rootobject translation = Translation;
        SwitchAuthorization switchAuthorization = new SwitchAuthorization();

        //switch user credentials to firmware update
        public static string SwitchToken;
        /// <summary>
        /// Assigned on each login click, so it points at this panel's username box once a login has
        /// been attempted.
        /// </summary>
        public static TextBox GetUserName { get; set; }
        public static PasswordBox GetPwd { get; set; }

        /// <summary>
        /// Fills every visible label from the translation tables; the error text starts as the
        /// wrong-credentials message.
        /// </summary>
        public SwitchLoginUserControl()
        {
            InitializeComponent();
            LoginBtn.IsEnabled = true;
            LoginClose.IsEnabled = true;
            LoginTitle.Text = translation.login.loginTitle;
            LoginDescription.Text = translation.login.loginDescription;
            UsernameTextBlock.Text = translation.login.username;
            PassTextBlock.Text = translation.login.password;
            CredentialErrorTextBlock.Text = translation.login.wrongCredentials;
            LoginBtn.Content = translation.login.loginTitle;
            LoginNotNowBtn.Content = translation.startWizard.skipWizard;
        }

        /// <summary>
        /// Runs on each state change while subscribed; the sender is always null because the event
        /// is raised from a static method.
        /// </summary>
        private void SwitchLoginUserControl_SwitchStateChanged(object sender, EventArgs e)
        {
            LoginProgess();
        }
        /// <summary>
        /// Shows the indicator and disables all three buttons, so no second login or close happens
        /// while a request is pending.
        /// </summary>
        public void SwitchAuthorizationStarted()
        {
            LogInIndicatior.Visibility = Visibility.Visible;
            LoginBtn.IsEnabled = false;
            CloseButtonLogin.IsEnabled = false;
            LoginNotNowBtn.IsEnabled = false;
        }
        /// <summary>
        /// Keeps whatever error text is already set, which is the wrong-credentials message unless
        /// a failure has replaced it.
        /// </summary>
        public void SwitchUnauthorized()
        {
            CredentialErrorTextBlock.Visibility = Visibility.Visible;
            LogInIndicatior.Visibility = Visibility.Hidden;
            LoginBtn.IsEnabled = true;
            CloseButtonLogin.IsEnabled = true;
            LoginNotNowBtn.IsEnabled = true;
        }
        /// <summary>
        /// Same control reset as SwitchUnauthorized, but the error text is replaced with the
        /// general login-error message.
        /// </summary>
        public void SwitchAuthorizationFailed()
        {
            CredentialErrorTextBlock.Visibility = Visibility.Visible;
            LogInIndicatior.Visibility = Visibility.Hidden;
            LoginBtn.IsEnabled = true;
            CloseButtonLogin.IsEnabled = true;
            LoginNotNowBtn.IsEnabled = true;
            CredentialErrorTextBlock.Text = translation.login.loginError;
        }
        /// <summary>
        /// Reads the password box into a plain string, appends each character to a new SecureString
        /// and seals it, so each login attempt gets its own copy.
        /// </summary>
        public System.Security.SecureString SecurePassword()
        {
            SecureString securePassword = new SecureString();
            GetPwd = passLogin;
            string password = GetPwd.Password;

            //store each SecureString value from PasswordBox
            foreach (char c in password)
            {
                securePassword.AppendChar(c);
            }

            securePassword.MakeReadOnly();

            return securePassword;
        }

        /// <summary>
        /// NotStarted and Downloaded reach the default branch and change nothing.
        /// </summary>
        public void LoginProgess()
        {
            switch (authorizationState)
            {
                case SwitchAuthorizationState.Initial:
                    SwitchAuthorizationStarted();
                    break;

                case SwitchAuthorizationState.Completed:
                    // Hides the indicator, closes the popup and starts the installer worker.
                    LogInIndicatior.Visibility = Visibility.Collapsed;
                    SwitchUserControl.LoginPopupWindow.Close();
                    SwitchUserControl.GetSwitchinstaller.RunWorkerAsync();
                    // Writes the field directly instead of CurrentState, so returning to
                    // NotStarted raises no event.
                    authorizationState = SwitchAuthorizationState.NotStarted;
                    SwitchStateChanged -= SwitchLoginUserControl_SwitchStateChanged;
                    break;

                case SwitchAuthorizationState.Error:
                    SwitchUnauthorized();
                    SwitchStateChanged -= SwitchLoginUserControl_SwitchStateChanged;
                    break;

                case SwitchAuthorizationState.Failed:
                    SwitchAuthorizationFailed();
                    SwitchStateChanged -= SwitchLoginUserControl_SwitchStateChanged;
                    break;

                default:
                    return;
            }
        }
        public enum SwitchAuthorizationState
        {
            NotStarted,
            Downloaded,
            Initial,
            Completed,
            Error,
            Failed,
        }

        /// <summary>
        /// Switch state changed
        /// </summary>
        public static event EventHandler<EventArgs> SwitchStateChanged;

        /// <summary>
        /// Raises the event only on a real change; setting Initial while already Initial does
        /// nothing.
        /// </summary>
        public static SwitchAuthorizationState CurrentState
        {
            get
            {
                return authorizationState;
            }
            set
            {
                if (authorizationState != value)
                {
                    authorizationState = value;
                    OnSwitchStateChanged();
                }
            }
        }

        private static void OnSwitchStateChanged()
        {
            SwitchStateChanged?.Invoke(null, EventArgs.Empty);
        }
        private async void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            GetUserName = userLogin;
            // An empty username or password shows the wrong-credentials message and never contacts
            // the switch.
            if (string.IsNullOrEmpty(userLogin.Text) || string.IsNullOrEmpty(passLogin.Password))
            {
                CredentialErrorTextBlock.Visibility = Visibility.Visible;
                CredentialErrorTextBlock.Text = translation.login.wrongCredentials;
                LogInIndicatior.Visibility = Visibility.Hidden;
            }
            else
            {
                CredentialErrorTextBlock.Visibility = Visibility.Hidden;
                // Subscribe before the call so that state changes raised during authorization
                // reach this panel. The handler is removed only on Completed, Error or Failed.
                SwitchStateChanged += SwitchLoginUserControl_SwitchStateChanged;
                // A fresh SecureString is built for every attempt, and the awaited result
                // overwrites SwitchToken.
                SwitchToken = await switchAuthorization.AuthorizeSwitch(GetUserName.Text, SecurePassword());
            }
        }
        /// <summary>
        /// Closes the popup without resetting the state or removing a subscribed handler.
        /// </summary>
        private void CloseButtonLogin_Click(object sender, RoutedEventArgs e)
        {
            SwitchUserControl.LoginPopupWindow.Close();
        }
        private void LoginNotNowBtn_Click(object sender, RoutedEventArgs e)
        {
            SwitchUserControl.LoginPopupWindow.Close();
        }
        /// <summary>
        /// Return clicks the login button only while it is enabled, so it cannot start a second
        /// request during authorization. The key is always consumed and focus moves to the popup.
        /// </summary>
        private void PassLogin_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (LoginBtn.IsEnabled)
                {
                    LoginBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
                e.Handled = true;
                SwitchLoginPopUp.Focus();
            }
        }

        /// <summary>
        /// Tab is consumed and focus goes to the popup instead of the next control.
        /// </summary>
        private void SwitchLoginUserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                SwitchLoginPopUp.Focus();
                e.Handled = true;
            }
        }
    }
}
