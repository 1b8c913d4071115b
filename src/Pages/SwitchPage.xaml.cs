/*
 * Drives the switch status page: it builds five status cards, then puts the reboot card into
 * login, reboot or waiting mode according to the token and reboot state. After a login it fetches
 * the firmware version and serial number and starts uptime polling. All controls and handlers sit
 * in static fields, so the static methods, including the public ones, act on whichever page was
 * constructed last. Control runs from the constructor to AddCardProperties and then
 * SwitchCardUiHandlerAsync; a successful login or a page load runs SwitchInterfaceCalls, and a
 * failure there rebuilds every card. OnApiTimerEvent reports uptime on each poll, and unloading or
 * rebooting stops the polling timer.
 */
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils;
using ZalroRia.Utils;
using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZalroRia.Pages
{
    public partial class SwitchPage : Page
    {
        /// <summary>
        /// The reference is captured once, at type initialisation, so replacing AppInfo.Translation
        /// afterwards does not reach this page.
        /// </summary>
        private static readonly Translations translation = AppInfo.Translation;
        /// <summary>
        /// The card fields are static and reassigned on every AddCardProperties call, so a handler
        /// attached to an earlier card object stays on that discarded object rather than moving to
        /// the new one.
        /// </summary>
        private static MediumCardControl uptimeCardControl;
        private static MediumCardControl serialNumberCardControl;
        private static SmallCardControl versionNumberCardControl;
        /// <summary>
        /// This is the only public card field; SwitchPage_Unloaded detaches the export handler from
        /// whichever instance this holds at that moment.
        /// </summary>
        public static SmallCardControl SystemLogCardControl;
        private static SmallCardControl rebootCardControl;
        /// <summary>
        /// Static copies of the XAML elements OpenSwichButton and contentFrame, set in the
        /// constructor so the static methods can reach them; before any page is constructed they
        /// are null.
        /// </summary>
        private static Button SwithConfigurationButton { get; set; }
        private static WrapPanel ContentWrapPanel { get; set; }
        /// <summary>
        /// Created anew by each constructor, so constructing a second page replaces the handlers
        /// that the static methods of the first page use.
        /// </summary>
        private static SwitchApiHandler _switchApiHandler;
        private static SwitchDataHandler _switchDataHandler;

        /// <summary>
        /// Order matters here: the static element copies must be assigned before AddCardProperties
        /// runs, because it clears ContentWrapPanel and reads SwithConfigurationButton.
        /// </summary>
        public SwitchPage()
        {
            InitializeComponent();
            _switchApiHandler = new SwitchApiHandler();
            _switchDataHandler = new SwitchDataHandler();
            Unloaded += SwitchPage_Unloaded;
            DataContext = this;
            OpenSwitchText.Text = translation.SwitchControl.OpenSwitchConfig;
            SwithConfigurationButton = OpenSwichButton;
            ContentWrapPanel = contentFrame;
            // This is fire-and-forget on the thread pool. The constructor does not wait, so the
            // cards below are built while SwitchPageHandler may still be running, and an exception
            // from it is not observed here.
            _ = Task.Run(async () =>
            {
                await _switchDataHandler.SwitchPageHandler();
            });
            // AddCardProperties is async void, so the constructor carries on as soon as it reaches
            // its first incomplete await, before the token check has finished.
            AddCardProperties();
            switchPageTitle.Text = translation.SwitchPage.Title;
            deviceInfoTitle.Text = translation.SwitchPage.DeviceInfo;
        }

        // Start of UI card calls
        // ======================

        // Add properties for the switch cards
        public static async void AddCardProperties()
        {
            // Clear down the content area
            ContentWrapPanel.Children.Clear();
            // Create instances of your custom card control
            versionNumberCardControl = new SmallCardControl
            {
                Icon = (DataTemplate)Application.Current.FindResource("DeveloperBoard"),
                IsCardEnabled = false,
                TitleText = translation.SwitchPage.Version,
                MetadataText = translation.SwitchPage.NotAvailable,
            };

            serialNumberCardControl = new MediumCardControl
            {
                Icon = (DataTemplate)Application.Current.FindResource("BarcodeScanner"),
                IsCardEnabled = false,
                TitleText = translation.SwitchPage.SerialNumber,
                MetadataText = translation.SwitchPage.NotAvailable
            };
            // Its export handler is not attached here; SwitchInterfaceCalls adds it after login,
            // so a freshly built card's button does nothing until then.
            SystemLogCardControl = new SmallCardControl
            {
                Icon = (DataTemplate)Application.Current.FindResource("DocumentBulletList"),
                IsCardEnabled = false,
                IsButtonVisible = Visibility.Visible,
                MetadataText = translation.SwitchPage.SystemLogs,
                ButtonText = translation.SwitchPage.Export,
                TitleTextVisibility = Visibility.Collapsed
            };
            // The reboot card is the only card created enabled. Its button stays disabled until
            // SwitchCardUiHandlerAsync or LoginButtonHandler finds a valid token, and its text and
            // click handler switch between login and reboot modes.
            rebootCardControl = new SmallCardControl
            {
                Icon = (DataTemplate)Application.Current.FindResource("Power"),
                StatusIndicatorVisibility = Visibility.Visible,
                IsCardEnabled = true,
                IsButtonEnabled = false,
                IsButtonVisible = Visibility.Visible,
                ButtonText = translation.Wizard.Reboot,
                TitleTextVisibility = Visibility.Collapsed
            };
            uptimeCardControl = new MediumCardControl
            {
                Icon = (DataTemplate)Application.Current.FindResource("Clock"),
                IsCardEnabled = false,
                TitleText = translation.SwitchPage.UpTime,
                MetadataText = translation.SwitchPage.NotAvailable
            };
            // Insertion order fixes the on-screen order: uptime, version, serial number, system
            // logs, reboot. SwitchInterfaceCalls later enables each card it finds here by type.
            ContentWrapPanel.Children.Add(uptimeCardControl);
            ContentWrapPanel.Children.Add(versionNumberCardControl);
            ContentWrapPanel.Children.Add(serialNumberCardControl);
            ContentWrapPanel.Children.Add(SystemLogCardControl);
            ContentWrapPanel.Children.Add(rebootCardControl);

            // Every rebuild ends by re-evaluating the reboot card's mode, so a call from the error
            // path in SwitchInterfaceCalls also resets that card to login or a waiting state.
            await SwitchCardUiHandlerAsync();

        }
        // Switch Login button handler
        public static void LoginButtonHandler()
        {
            // Both handlers are removed first. Removing a delegate that is not attached does
            // nothing, so afterwards the card holds exactly one LoginButtonClickHandler, however
            // many times this runs.
            rebootCardControl.ButtonClicked -= LoginButtonClickHandler;
            rebootCardControl.ButtonClicked -= RebootButtonClickHandler;
            rebootCardControl.ButtonText = translation.Login.LoginTitle;
            rebootCardControl.MetadataText = translation.SwitchPage.SwitchReady;
            rebootCardControl.IsButtonEnabled = true;
            rebootCardControl.IsEnabled = true;
            SwithConfigurationButton.IsEnabled = true;
            rebootCardControl.UpdateStatusIndicator(Application.Current.FindResource("ActiveStatusIndicator") as Style);
            rebootCardControl.ButtonClicked += LoginButtonClickHandler;

        }
        // Switch Reboot button handler
        private static void RebootButtonHandler()
        {
            // Same detach-both pattern as LoginButtonHandler, leaving exactly one
            // RebootButtonClickHandler; the status indicator and metadata text keep their previous
            // values.
            rebootCardControl.ButtonClicked -= RebootButtonClickHandler;
            rebootCardControl.ButtonClicked -= LoginButtonClickHandler;
            rebootCardControl.ButtonText = translation.Wizard.Reboot;
            rebootCardControl.IsButtonEnabled = true;
            rebootCardControl.ButtonClicked += RebootButtonClickHandler;
        }
        // Handle system log download for switch
        private static async void HandleSystemLogButtonClicked(object sender, EventArgs e)
        {
            // Protocol and IP are joined with no separator, so DeterminedProtocol must already end
            // with its scheme delimiter; both values are static state on SwitchUserControl.
            var ipAddress = $"{SwitchUserControl.DeterminedProtocol}{SwitchUserControl.LastKnownSwitchIP}";
            await _switchApiHandler.GetLogs($"{ipAddress}/api/telvonex_center/system_report/?type=txt", SwitchTokenManager.SecureToken);
        }
        // Event handler for the reboot switch button click
        private static async void RebootButtonClickHandler(object sender, EventArgs e)
        {
            // Get a response from the user
            if (UIManager.MessageBox(translation.SwitchPage.RebootPrompt, translation.Wizard.Reboot, MessageBoxButton.YesNo, Controls.CustomMessageBoxWindow.MessageBoxIcon.Question, false, false) == MessageBoxResult.Yes)
            {
                // Polling stops before the reboot request so that uptime calls do not reach the
                // switch while it restarts. The field is not set to null after Dispose, so later
                // null checks still see the disposed timer.
                if (SwitchDataHandler.PollingTimer != null)
                {
                    SwitchDataHandler.PollingTimer.Stop();
                    SwitchDataHandler.PollingTimer.Dispose();
                }
                // Change up the button a little bit
                rebootCardControl.ButtonText = translation.Wizard.Reboot;
                rebootCardControl.MetadataText = translation.SwitchPage.Reboot;
                // Call the reboot process
                await _switchDataHandler.SwitchApiReboot();
                // Runs only after SwitchApiReboot has completed; the null-conditional covers the
                // case where no timer was ever created.
                SwitchDataHandler.PollingTimer?.Stop();
            }
        }
        // Event handler for Login button click
        private static async void LoginButtonClickHandler(object sender, EventArgs e)
        {
            // The interface calls run only when the popup reports success; a cancelled or failed
            // login leaves the cards unchanged.
            if (await PopupService.ShowLoginPopupAsync())
            {
                await SwitchInterfaceCalls();
            }
        }
        // Set all of the switch card items up for use
        private static async Task SwitchCardUiHandlerAsync()
        {
            // Reset the cards
            rebootCardControl.UpdateStatusIndicator(Application.Current.FindResource("LoadingStatusIndicator") as Style);
            // The card is reset to a loading, unavailable, login baseline before the token check,
            // so every branch below starts from the same state.
            rebootCardControl.ButtonText = translation.Login.LoginTitle;
            rebootCardControl.MetadataText = translation.SwitchPage.SwitchUnavailable;
            SwithConfigurationButton.IsEnabled = false;
            // A valid token gives the same card settings as LoginButtonHandler, and the explicit
            // removes keep exactly one login handler attached.
            if (await SwitchTokenManager.IsTokenValid(SwitchTokenManager.SecureToken))
            {
                rebootCardControl.ButtonText = translation.Login.LoginTitle;
                rebootCardControl.MetadataText = translation.SwitchPage.SwitchReady;
                rebootCardControl.IsButtonEnabled = true;
                rebootCardControl.IsEnabled = true;
                SwithConfigurationButton.IsEnabled = true;
                rebootCardControl.UpdateStatusIndicator(Application.Current.FindResource("ActiveStatusIndicator") as Style);
                rebootCardControl.ButtonClicked -= LoginButtonClickHandler;
                rebootCardControl.ButtonClicked -= RebootButtonClickHandler;
                rebootCardControl.ButtonClicked += LoginButtonClickHandler;
            }
            else
            {
                // Without a valid token the checks run in order of precedence: rebooting first,
                // then a running switch timer, then the lapsed API timer. If none applies, the
                // card keeps the loading baseline and its button keeps its previous enabled state,
                // which is false on a fresh card.
                if (SwitchInstallUtils.Rebooting)
                {
                    SwithConfigurationButton.IsEnabled = false;
                    rebootCardControl.UpdateStatusIndicator(Application.Current.FindResource("LoadingStatusIndicator") as Style);
                    rebootCardControl.ButtonText = translation.Wizard.Reboot;
                    rebootCardControl.MetadataText = translation.SwitchPage.Reboot;
                    return;
                }
                if (SwitchUserControl.SwitchTimerOn && !SwitchInstallUtils.Rebooting)
                {
                    SwithConfigurationButton.IsEnabled = false;
                    rebootCardControl.UpdateStatusIndicator(Application.Current.FindResource("LoadingStatusIndicator") as Style);
                    rebootCardControl.ButtonText = translation.Login.LoginTitle;
                    rebootCardControl.MetadataText = translation.SwitchPage.SwitchUnavailable;
                    return;
                }
                // Only this case shows the unavailable indicator. The button text stays on login,
                // and this path attaches no click handler.
                if (_switchDataHandler.ApiTimerLapsedReached)
                {
                    rebootCardControl.UpdateStatusIndicator(Application.Current.FindResource("UnavailableStatusIndicator") as Style);
                    rebootCardControl.ButtonText = translation.Login.LoginTitle;
                    rebootCardControl.MetadataText = translation.SwitchPage.SwitchUnavailable;
                }
            }
        }

        // Event handler for when the timer has elapsed
        public async static Task OnApiTimerEvent(string switchUrl)
        {
            try
            {
                var uptime = await _switchApiHandler.GetSwitchUpTime($"{switchUrl}/api/toolkit/informationgeneraldynamic/", SwitchTokenManager.SecureToken);

                // Dispatcher.Invoke runs the card update synchronously on the UI thread, which
                // lets this method be called from a non-UI thread such as a timer callback.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    uptimeCardControl.UpdateData(uptime);
                });
            }
            catch
            {
                // Stop the api poll there was an error
                SwitchDataHandler.PollingTimer?.Stop();
                // Any failure, including one inside the dispatcher call, stops and disposes the
                // timer. Uptime then keeps its last value until SwitchInterfaceCalls starts
                // polling again.
                SwitchDataHandler.PollingTimer?.Dispose();
            }
        }
        // End of UI card calls
        // ====================

        // Start of switch HTTP calls
        // ==========================

        // Interface switch calls
        private static async Task SwitchInterfaceCalls()
        {
            // Gen the required IP Address
            var switchUrl = $"{SwitchUserControl.DeterminedProtocol}{SwitchUserControl.LastKnownSwitchIP}";
            // Check if the token is still valid
            if (!await SwitchTokenManager.IsTokenValid(SwitchTokenManager.SecureToken))
            {
                // Returns silently without a valid token, leaving the cards as
                // SwitchCardUiHandlerAsync set them; a page load before any login ends here.
                return;
            }

            // Update the login button to reboot
            RebootButtonHandler();
            // Enable the other cards
            foreach (var item in ContentWrapPanel.Children)
            {
                // Cards are matched by type, so any other kind of child in the panel stays as it
                // was.
                if (item is SmallCardControl smallCard)
                {
                    smallCard.IsCardEnabled = true;
                }
                else if (item is MediumCardControl mediumCard)
                {
                    mediumCard.IsCardEnabled = true;
                }
            }
            // Attached only after the token check, so log export works only while logged in;
            // SwitchPage_Unloaded detaches it again.
            SystemLogCardControl.ButtonClicked += HandleSystemLogButtonClicked;
            // The firmware version and serial number are fetched one after the other. Polling
            // starts only once both calls succeed and both cards have been updated.
            try
            {
                // Get the firmware version
                var firmwareVersion = await _switchApiHandler.GetFirmwareVersion($"{switchUrl}/api/toolkit/informationabout/?format=json", SwitchTokenManager.SecureToken);
                // Store the serial number
                var serialNumber = await _switchApiHandler.GetSerialNumber($"{switchUrl}/api/toolkit/informationgeneralstatic/", SwitchTokenManager.SecureToken);
                // Update card content
                versionNumberCardControl.UpdateData(firmwareVersion);
                serialNumberCardControl.UpdateData(serialNumber);
                SystemLogCardControl.UpdateData(translation.SwitchPage.SystemLogs);
                SwitchDataHandler.StartApiPolling(switchUrl);

            }
            catch
            {
                // Any failure in the fetches or card updates discards all five cards and rebuilds
                // them disabled; AddCardProperties then rechecks the token to pick the reboot
                // card's mode. Being async void, it is not awaited.
                AddCardProperties();
            }
        }
        // End of switch HTTP calls
        // ========================


        // Start of page controls
        // ======================

        // Open the switch in a web browser 
        private async void OpenSwitchButton_Click(object sender, RoutedEventArgs e)
        {
            // The protocol is detected again on every click, and the shared DeterminedProtocol is
            // overwritten, which also changes the URLs that the other methods build.
            SwitchUserControl.DeterminedProtocol = await DetermineProtocol.DetermineProtocolAsync();
            var SwitchUrl = $"{SwitchUserControl.DeterminedProtocol}{SwitchUserControl.LastKnownSwitchIP}";
            try
            {
                // GetResponse blocks the calling thread, which after the await above is the UI
                // thread, for up to the 5000 ms timeout.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SwitchUrl);
                request.Timeout = 5000;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // GetResponse already throws WebException for error statuses, so this else
                    // branch sees only other non-200 codes; both routes reach the outer catch. A
                    // 200 response with a failed ping opens nothing and shows no message.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        if (NetworkUtils.CheckForConnectionWithPing(SwitchUserControl.LastKnownSwitchIP))
                        {
                            NetworkUtils.OpenUrl(SwitchUrl);
                        }
                    }
                    else
                    {
                        throw new Exception("Could not open the switch web interface. Please wait for a few minutes."); // Force the exception to be caught below
                    }
                }
            }
            catch
            {
                SwitchUserControl.DeterminedProtocol = await DetermineProtocol.DetermineProtocolAsync();
                try
                {
                    // The fallback opens the page on a successful ping alone, without the HTTP
                    // check, as long as the re-detected protocol is not null.
                    if (NetworkUtils.CheckForConnectionWithPing(SwitchUserControl.LastKnownSwitchIP) && SwitchUserControl.DeterminedProtocol != null)
                    {
                        NetworkUtils.OpenUrl(SwitchUrl);
                    }
                    else
                    {
                        throw new Exception($"Could not open the switch web interface. Please wait for a few minutes."); // Force the exception to be caught below
                    }
                }
                catch
                {
                    // Every failure in the fallback ends in this fixed English message; the result
                    // is discarded because the box offers only an OK button.
                    _ = UIManager.MessageBox("Could not open the switch web interface. Please wait for a few minutes.", translation.Common.Information, MessageBoxButton.OK, Controls.CustomMessageBoxWindow.MessageBoxIcon.Information, false, false);
                }
            }
        }

        /// <summary>
        /// Runs SwitchInterfaceCalls on each load, so a token still valid from an earlier visit
        /// restores the logged-in cards and polling without the login popup.
        /// </summary>
        private async void SwitchPage_Loaded(object sender, RoutedEventArgs e)
        {
            await SwitchInterfaceCalls();
        }
        private void SwitchPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaches the export handler from the current log card and stops polling; the static
            // handler and card fields themselves stay set after the page leaves.
            SystemLogCardControl.ButtonClicked -= HandleSystemLogButtonClicked;
            SwitchDataHandler.PollingTimer?.Stop();
            SwitchDataHandler.PollingTimer?.Dispose();
        }
    }
}
