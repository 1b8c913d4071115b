/*
 * A WPF control that finds a network switch, reads its installed firmware version over HTTP,
 * compares it with the latest version from a publishing API, and drives the download, SHA-256
 * check, install and reboot of new firmware. SwitchUI is the central redraw: on the dispatcher it
 * asks SwitchDetection for a status and branches into per-status handlers that set texts, buttons
 * and the loading ring. A download runs through switchworker and a WebClient whose completion
 * handler checks the file hash; a match moves SwitchLoginUserControl.CurrentState to Downloaded,
 * so the next click on the same button opens a login popup instead of downloading. On success the
 * install worker starts SwitchBootTimer to ping the switch until it answers or its laps run out,
 * and either outcome calls SwitchUI again. Static fields (LastKnownSwitchIP, DeterminedProtocol,
 * GetSwitchBin) and _latestPublishedSwitchInfo carry state between these steps.
 */
using Telvonex.UI.Components.Controls;
using ZalroRia;
using ZalroRia.Properties;
using ZalroRia.SwitchUtils;
using ZalroRia.Utils;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using static ZalroRia.CustomMessageBoxWindow;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Threading;

namespace Telvonex.NVR.Componets
{
    public partial class SwitchUserControl
    {

        // Public Static Fields
        public static bool SwitchTimerOn = false;
        /// <summary>
        /// Overwritten in the constructor by the saved setting, which is null if loading fails. The
        /// boot timer callback replaces it when detection finds a different IP.
        /// </summary>
        public static string LastKnownSwitchIP = "192.168.0.1";
        /// <summary>
        /// Set by DetermineProtocolAsync and may be null. It is concatenated directly in front of
        /// the IP when URLs are built, so it must already contain the scheme separator.
        /// </summary>
        public static string DeterminedProtocol = string.Empty;
        /// <summary>
        /// Full path of the firmware file being downloaded. It is set when a download starts and
        /// read by the checksum, delete and install-failure paths.
        /// </summary>
        public static string GetSwitchBin;

        // Public Fields
        public string CurrentInstalledSwitchFW { get; set; }
        /// <summary>
        /// Keeps the WebClient of the current download so the completion handler can detach from it
        /// and dispose it.
        /// </summary>
        public WebClient SwClient { get; set; }
        /// <summary>
        /// Static so other code can reach the worker. Each new control instance overwrites it in
        /// its constructor, so it points at the most recently constructed control.
        /// </summary>
        public static BackgroundWorker GetSwitchWorker { get; set; }
        public static BackgroundWorker GetSwitchinstaller { get; set; }

        // Private Fields
        private readonly string downloadFolder = $"{Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)}\\Downloads";
        /// <summary>
        /// Its DoWork handler is attached on each download click and detached after a successful
        /// install, not in the constructor.
        /// </summary>
        public BackgroundWorker switchworker = new BackgroundWorker();
        private BackgroundWorker switchInstallerWorker = new BackgroundWorker();
        private SwitchDetection _switchDetection;
        private readonly Rootobject translation = App.Translation;
        /// <summary>
        /// Throttle flag for NetworkAvailabilityChanged. It stays true for two seconds after a
        /// handled event.
        /// </summary>
        private bool _isSwitchUINetworkActivityOngoing = false;
        /// <summary>
        /// Set once the boot timer reaches its lap limit. While true, SwitchUI only redraws the
        /// published version and skips detection; RefreshSwitchUI_Click clears it.
        /// </summary>
        private bool timerExpired;
        private ZalroRia.SwitchUtils.SwitchBootTimer _switchBootTimer;
        /// <summary>
        /// Null until the publishing API answers. AddInlines, SwitchFirmwareComparison, the
        /// download code and ModelStringModificator all dereference it.
        /// </summary>
        private SwitchVersionInfo _latestPublishedSwitchInfo;
        /// <summary>
        /// Holds the modal login window created by ShowLoginPopup.
        /// </summary>
        public static Window LoginPopupWindow;

        // Constructor
        public SwitchUserControl()
        {
            InitializeComponent();
            // If reading the setting throws, the user sees a message and the IP becomes null.
            LastKnownSwitchIP = LoadLastKnownSwitchIP();
            _switchBootTimer = new ZalroRia.SwitchUtils.SwitchBootTimer();
            _switchDetection = new SwitchDetection();
            // Runs on the thread pool without being awaited. RefreshDataAsync marshals its only UI
            // write through Dispatcher.Invoke.
            Task.Run(() => RefreshDataAsync());
            // Connectivity changes redraw the control through NetworkAvailabilityChanged, which
            // throttles them.
            NetworkUtils.OnInternetAvailabilityChanged += NetworkAvailabilityChanged;

            SwitchDownloadButton.Content = translation.acs.download.downloadText;
            SwitchCurrentVersion.Text = translation._switch.determining;
            SwitchReleaseNoteText.Text = translation._switch.releaseNotes;

            // The release-notes link starts disabled and is enabled only once a version comparison
            // can be made online.
            OnlineUIState(false);
            OpenSwitchInterfaceButton.Visibility = Visibility.Hidden;

            SwitchHeader.Text = translation._switch.title;
            OpenSwitchInterfaceButton.Content = translation.switchUpdate.manageInterface;
            SwitchDownloadButton.Content = translation.acs.download.downloadText;
            SwitchVersionAvailable.TextWrapping = TextWrapping.Wrap;
            SwitchVersionAvailable.Text = translation._switch.determining;

            // These static properties expose this instance's workers.
            GetSwitchWorker = switchworker;
            GetSwitchinstaller = switchInstallerWorker;

            // The installer handlers are attached once here. switchworker's DoWork is instead
            // attached in SwitchDownloadButton_Click, because a successful install detaches it.
            switchInstallerWorker.DoWork += SwitchInstallerWorker_DoWork;
            switchInstallerWorker.RunWorkerCompleted += SwitchInstallerWorker_RunWorkerCompleted;
            switchInstallerWorker.WorkerSupportsCancellation = true;
            switchworker.WorkerSupportsCancellation = true;
        }
        /// <summary>
        /// Queries the API only when online. Offline, any value fetched earlier stays in place and
        /// is shown again.
        /// </summary>
        public async Task RefreshDataAsync()
        {
            if (NetworkUtils.IsInternetAvailable)
                _latestPublishedSwitchInfo = await SwitchPubToolApiService.GetPublishedSwitchInfoFromApi();

            // With a null result, for example offline on first load, the text keeps its
            // placeholder.
            if (_latestPublishedSwitchInfo != null)
                Dispatcher.Invoke(() => SwitchVersionAvailable.Text = $"{translation._switch.newVersion}{_latestPublishedSwitchInfo.Version}");
        }
        /// <summary>
        /// Any exception reading the setting is turned into a message box and a null return.
        /// </summary>
        public string LoadLastKnownSwitchIP()
        {
            try
            {
                return ZalroRia.Properties.Settings.Default.SwitchIP;
            }
            catch
            {
                UIManager.MessageBox("An error occurred loading a file. Contact Telvonex support if the issue persists", "",
                    MessageBoxButton.OK, ZalroRia.CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
                return null;
            }
        }

        /// <summary>
        /// Only the release-notes link depends on this state.
        /// </summary>
        private void OnlineUIState(bool isEnabled)
        {
            SwitchReleseNotesLink.IsEnabled = isEnabled;
        }

        /// <summary>
        /// async void, so callers never wait. The body is queued on the dispatcher at Background
        /// priority, which means it runs after UI work already queued at higher priority.
        /// </summary>
        public async void SwitchUI()
        {
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {

                // After the boot timer has given up, only the published version is redrawn, and
                // the switch is not probed again until Refresh is clicked.
                if (timerExpired)
                {
                    AddInlines();
                    OnlineUIState(false);
                    return;
                }
                else
                {
                    bool isOnline = NetworkUtils.IsInternetAvailable;
                    // True while either version text still shows the placeholder, meaning no
                    // comparison has completed yet.
                    bool isDeterminedText = SwitchVersionAvailable.Text == translation._switch.determining || SwitchCurrentVersion.Text == translation._switch.determining;
                    OpenSwitchInterfaceButton.IsDefault = false;
                    RefreshButtonViewBox.Visibility = Visibility.Collapsed;
                    // When offline but a firmware version was read earlier, the download button is
                    // hidden and the interface button is kept.
                    if (!isOnline && CurrentInstalledSwitchFW != null)
                    {
                        DownloadButtonDisabledUI();
                    }

                    if (isDeterminedText || !isOnline)
                    {
                        OnlineUIState(false);
                    }

                    // During install or reboot the method returns before detection, so the switch
                    // is not probed while it is flashing or restarting. Only the link state
                    // follows connectivity.
                    if (SwitchInstallUtils.Installing || SwitchInstallUtils.Rebooting)
                    {
                        SwitchDownloadButton.IsEnabled = false;
                        SwitchDownloadButton.Visibility = Visibility.Hidden;
                        OpenSwitchInterfaceButton.Visibility = Visibility.Hidden;

                        if (isOnline)
                        {
                            OnlineUIState(true);
                        }
                        else
                        {
                            OnlineUIState(false);
                        }

                        return;
                    }

                    // Placeholder shown until a branch below replaces it.
                    SwitchVersionAvailable.Text = isOnline ? translation._switch.determining : translation._switch.noInternet;
                    // Detection runs after the early returns above, so it happens only when no
                    // install is in progress.
                    var statusResult = await UpdateVersionDisplayAsync();

                    // SingleIp reads the firmware version. Multiple IPs and a disabled uplink show
                    // an error. NoBonjour, Null and Empty start the boot-timer retry loop. Any
                    // other status leaves the UI as it is.
                    switch (statusResult)
                    {
                        case SwitchDetection.SwitchDetectionStatus.SingleIp:
                            await SwitchUICaseSwitchDetectionSingleIpAsync(isOnline);
                            break;

                        case SwitchDetection.SwitchDetectionStatus.MultipleIps:
                        case SwitchDetection.SwitchDetectionStatus.NICUplinkDisabled:
                            SwitchUICaseSwitchDetectionVersionNotAvailable(isOnline, statusResult);
                            break;

                        // Starts the same retry loop as Empty/Null, then overrides the booting
                        // text with unavailable and tells the user about Bonjour.
                        case SwitchDetection.SwitchDetectionStatus.NoBonjour:
                            SwitchUICaseSwitchDetectionEmptyOrNull();
                            SwitchCurrentVersion.Text = translation.switchUpdate.switchUnavailable;
                            UIManager.MessageBox("Couldn't start the Windows service Bonjour. Check that your environment is set up correctly.", "",
                            MessageBoxButton.OK, ZalroRia.CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
                            break;

                        case SwitchDetection.SwitchDetectionStatus.Null:
                        case SwitchDetection.SwitchDetectionStatus.Empty:
                            SwitchUICaseSwitchDetectionEmptyOrNull();
                            break;
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Version.Parse compares numerically per component, so published "1.10.0" is newer than
        /// installed "1.9.5". A string such as "v1.2" throws FormatException, and a null installed
        /// version throws ArgumentNullException.
        /// </summary>
        private void SwitchFirmwareComparison(string versionInfo)
        {
            var publishedVersion = Version.Parse(versionInfo);
            var switchInstalledVersion = Version.Parse(CurrentInstalledSwitchFW);
            // Only a strictly newer published version enables download. Older and equal versions
            // both show the published number and hide download via DownloadButtonDisabledUI.
            if (publishedVersion > switchInstalledVersion)
            {
                AddInlines();
                SwitchDownloadButton.IsEnabled = true;
                OpenSwitchInterfaceButton.Visibility = Visibility.Visible;
                LoadingSwitchRing.VerticalAlignment = VerticalAlignment.Bottom;
            }
            else if (publishedVersion < switchInstalledVersion)
            {
                AddInlines();
                SwitchVersionNumber.Text = _latestPublishedSwitchInfo.Version;
                DownloadButtonDisabledUI();
                LoadingSwitchRing.VerticalAlignment = VerticalAlignment.Bottom;
            }
            else
            {
                AddInlines();
                SwitchVersionNumber.Text = _latestPublishedSwitchInfo.Version;
                DownloadButtonDisabledUI();
                LoadingSwitchRing.VerticalAlignment = VerticalAlignment.Bottom;
            }

        }

        /// <summary>
        /// Gives the message for the two error statuses and an empty string for every other status.
        /// </summary>
        private string GetSwitchStatusMessage(SwitchDetection.SwitchDetectionStatus status)
        {
            switch (status)
            {
                case SwitchDetection.SwitchDetectionStatus.MultipleIps:
                    return "Multiple switches detected. Check that your environment is set up correctly";
                case SwitchDetection.SwitchDetectionStatus.NICUplinkDisabled:
                    return "The switch is disabled. Check that your environment is set up correctly";
                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// The protocol is determined first because GetCurrentSwitchFWVersionAsync builds its URL
        /// from DeterminedProtocol.
        /// </summary>
        private async Task SwitchUICaseSwitchDetectionSingleIpAsync(bool isInternetAvailable)
        {
            DeterminedProtocol = await DetermineProtocol.DetermineProtocolAsync();
            LoadingSwitchRing.Visibility = Visibility.Hidden;
            // Queries LastKnownSwitchIP. A null or empty result means the switch did not answer
            // the HTTP request or returned no entries.
            var switchFW = await GetCurrentSwitchFWVersionAsync(LastKnownSwitchIP);
            CurrentInstalledSwitchFW = switchFW;

            // The comparison branch needs both a firmware version and internet access. Every other
            // combination falls to the else branch.
            if (!string.IsNullOrEmpty(CurrentInstalledSwitchFW) && isInternetAvailable)
            {
                // Download stays disabled until SwitchFirmwareComparison finds a newer published
                // version.
                SwitchDownloadButton.IsEnabled = false;
                SwitchDownloadButton.Visibility = Visibility.Visible;
                OnlineUIState(true);
                SwitchCurrentVersion.Text = translation._switch.version + CurrentInstalledSwitchFW;
                // Fetched again here so the comparison uses a fresh result. A null result shows
                // service unavailable instead of comparing.
                _latestPublishedSwitchInfo = await SwitchPubToolApiService.GetPublishedSwitchInfoFromApi();
                if (_latestPublishedSwitchInfo == null)
                {
                    SwitchVersionAvailable.Text = translation._switch.serviceUnavailable;
                    DownloadButtonDisabledUI();
                    OnlineUIState(false);
                }
                else
                {
                    SwitchFirmwareComparison(_latestPublishedSwitchInfo.Version);
                }
            }
            else
            {
                // The switch answered detection but not the version request, so Refresh is
                // offered.
                if (string.IsNullOrEmpty(CurrentInstalledSwitchFW))
                {
                    SwitchCurrentVersion.Text = translation.switchUpdate.switchUnavailable;
                    RefreshButtonViewBox.Visibility = Visibility.Visible;
                    OpenSwitchInterfaceButton.Visibility = Visibility.Collapsed;

                    // A null protocol means no protocol could be determined, so an extra message
                    // is shown.
                    if (DeterminedProtocol == null)
                    {
                        UIManager.MessageBox("Something went wrong. Check that your environment is set up correctly. Contact Telvonex support if the issue persists", "",
                        MessageBoxButton.OK, ZalroRia.CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
                    }
                }
                else
                {
                    SwitchCurrentVersion.Text = translation._switch.version + CurrentInstalledSwitchFW;
                    DownloadButtonDisabledUI();
                }

                // Still shows the published version when the installed one is unknown or the
                // control is offline.
                if (isInternetAvailable)
                {
                    await RefreshDataAsync();
                    AddInlines();
                };

                OnlineUIState(false);
            }
        }

        /// <summary>
        /// async void, so SwitchUI continues without waiting. The lines after the await run once
        /// RefreshDataAsync finishes.
        /// </summary>
        private async void SwitchUICaseSwitchDetectionVersionNotAvailable(bool isInternetAvailable, SwitchDetection.SwitchDetectionStatus switchInfoStatus)
        {
            SwitchCurrentVersion.Text = translation.switchUpdate.switchUnavailable;
            if (isInternetAvailable)
            {
                await RefreshDataAsync();
                AddInlines();
            };
            LoadingSwitchRing.Visibility = Visibility.Collapsed;
            OpenSwitchInterfaceButton.Visibility = Visibility.Collapsed;
            SwitchDownloadButton.IsEnabled = false;
            RefreshButtonViewBox.Visibility = Visibility.Visible;
            OnlineUIState(false);

            // The text comes from GetSwitchStatusMessage. Only the two statuses routed here have
            // non-empty messages.
            UIManager.MessageBox(GetSwitchStatusMessage(switchInfoStatus), "",
            MessageBoxButton.OK, ZalroRia.CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
        }

        /// <summary>
        /// Shows a booting state and polls until the switch is reachable. Nothing happens while
        /// SwitchTimerOn is true.
        /// </summary>
        private void SwitchUICaseSwitchDetectionEmptyOrNull()
        {
            if (!SwitchTimerOn)
            {

                SwitchCurrentVersion.Text = translation.switchUpdate.booting;
                OnlineUIState(false);
                LoadingSwitchRing.Visibility = Visibility.Visible;
                LoadingSwitchRing.VerticalAlignment = VerticalAlignment.Center;
                SwitchDownloadButton.Visibility = Visibility.Hidden;

                // Removed again in SwitchBootTimer_SwitchTimerLapsReached.
                _switchBootTimer.SwitchTimerLapsReached += SwitchBootTimer_SwitchTimerLapsReached;

                // On each tick, reachability of the last known IP is checked first. If that fails,
                // detection runs on the thread pool and any non-empty IP it returns is adopted.
                // Either success stops the timer and redraws through SwitchUI.
                _switchBootTimer.StartSwitchTimer(1000, 15000, 40, async () =>
                {
                    if (NetworkUtils.CheckForConnection(LastKnownSwitchIP))
                    {
                        _switchBootTimer.StopSwitchTimer();
                        SwitchUI();
                    }
                    else
                    {
                        string ip = await Task.Run(() => SwitchDetection.GetSwitchIp());
                        if (!string.IsNullOrEmpty(ip))
                        {
                            LastKnownSwitchIP = ip;
                            _switchBootTimer.StopSwitchTimer();
                            SwitchUI();
                        }
                        return;
                    }
                });
            }
        }

        private async Task<SwitchDetection.SwitchDetectionStatus> UpdateVersionDisplayAsync()
        {
            return await _switchDetection.RetrieveSwitchStatusAsync();
        }

        /// <summary>
        /// The parameter is not used. SwitchUI reads NetworkUtils.IsInternetAvailable itself.
        /// </summary>
        private void NetworkAvailabilityChanged(bool isInternetAvailable)
        {
            // Events arriving within two seconds of a handled one are dropped rather than queued.
            // A quick off-on flap therefore redraws once, based on the state when SwitchUI runs.
            if (!_isSwitchUINetworkActivityOngoing)
            {
                SwitchUI();
                // Set the flag to true to indicate that an asynchronous network activity is ongoing
                _isSwitchUINetworkActivityOngoing = true;
                // Use Task.Delay to introduce a delay of 2 secs before allowing the activity to run again
                Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    // Reset the flag after the delay to allow the activity to run again
                    _isSwitchUINetworkActivityOngoing = false;
                });
            }
        }

        /// <summary>
        /// Blurs the main window content while the modal login window is open. ShowDialog blocks
        /// until the window closes, and then the blur is removed.
        /// </summary>
        private void ShowLoginPopup()
        {
            var mainContent = Application.Current.MainWindow.Content as UIElement;
            if (mainContent != null)
            {
                mainContent.Effect = new System.Windows.Media.Effects.BlurEffect();
            }
            LoginPopupWindow = new Window
            {
                Content = new SwitchLoginUserControl(),
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Owner = Application.Current.MainWindow
            };
            LoginPopupWindow.ShowDialog();
            if (mainContent != null)
            {
                mainContent.Effect = null;
            }
        }

        /// <summary>
        /// Although this is a worker DoWork handler, the whole body is marshalled to the UI thread,
        /// so the worker thread only waits.
        /// </summary>
        public void Switchworker_DoWork(object sender, DoWorkEventArgs e)
        {

            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                SwitchDownloadProgressUI();
                // Catches only synchronous failures when starting the download, such as a null
                // published info or a bad URI. Asynchronous transfer errors arrive in
                // SwitchWebClient_DownloadFileCompleted through e.Error.
                try
                {
                    SwitchFwDownloadHandler();
                }
                catch
                {
                    SwitchVersionAvailable.HorizontalAlignment = HorizontalAlignment.Center;
                    SwitchVersionAvailable.VerticalAlignment = VerticalAlignment.Center;
                    SwitchDownloadFailedUI();
                }
            }));
        }

        /// <summary>
        /// Downloads to the user's Downloads folder. For version "3.4.1" the target is
        /// Downloads/S22_switch_3.4.1.bin, and GetSwitchBin holds that same path.
        /// </summary>
        private void SwitchFwDownloadHandler()
        {
            SwitchVersionAvailable.Text = translation._switch.downloading;
            OpenSwitchInterfaceButton.Visibility = Visibility.Hidden;
            var switchFW = new WebClient();
            var downloadUrl = new Uri(_latestPublishedSwitchInfo.Path);
            switchFW.DownloadProgressChanged += SwitchWebClient_DownloadProgressChanged;
            // Attaching the completion handler after this call still catches the event. This code
            // runs on the UI thread, and WebClient posts its events back to that thread's context,
            // which cannot run them until this method returns.
            switchFW.DownloadFileAsync(downloadUrl, downloadFolder + "/S22_switch_" + _latestPublishedSwitchInfo.Version + ".bin");
            GetSwitchBin = downloadFolder + "/S22_switch_" + _latestPublishedSwitchInfo.Version + ".bin";
            SwClient = switchFW;
            switchFW.DownloadFileCompleted += SwitchWebClient_DownloadFileCompleted;
        }

        /// <summary>
        /// Raised on the UI thread through the same captured context, so the progress bar can be
        /// set directly.
        /// </summary>
        private void SwitchWebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            SwitchDownloadProgressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// A failed or cancelled download produces a null hash. The comparison ignores case, and
        /// GetChecksum returns lowercase hex, so an uppercase published hash still matches.
        /// </summary>
        private void SwitchWebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            var firmwareHash = e.Error == null && !e.Cancelled ? GetChecksum(GetSwitchBin) : null;
            OpenSwitchInterfaceButton.Visibility = Visibility.Visible;
            if (string.Equals(firmwareHash, _latestPublishedSwitchInfo.Hash, StringComparison.OrdinalIgnoreCase))
            {
                if (e.Error == null)
                {
                    SwitchVersionAvailable.Text = translation.switchUpdate.updateReady;
                    SwitchDownloadProgressBar.Visibility = Visibility.Hidden;
                    SwitchDownloadButton.Visibility = Visibility.Visible;
                    SwitchDownloadButton.Content = translation.switchUpdate.update;
                    // Because of the Downloaded state, the next click on SwitchDownloadButton, now
                    // labelled update, opens the login popup instead of downloading again.
                    SwitchLoginUserControl.CurrentState = SwitchLoginUserControl.SwitchAuthorizationState.Downloaded;
                    try
                    {
                        // Release notes are saved next to the firmware, for example as
                        // R8_1_2_3_release_notes.txt. A failure here only shows a message; the
                        // firmware stays ready to install.
                        var web = new WebClient();
                        var rel_notes = web.DownloadString(_latestPublishedSwitchInfo.ReleaseNotesPath);
                        File.WriteAllText(downloadFolder + "\\" + ModelStringModificator() + "_release_notes.txt", rel_notes);
                    }
                    catch
                    {
                        UIManager.MessageBox("Couldn’t download release notes. Try again later", "",
                        MessageBoxButton.OK, ZalroRia.CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
                    }
                }
                else
                {
                    SwitchVersionAvailable.Text = translation._switch.updateFailedTitle;
                    SwitchDownloadProgressBar.Visibility = Visibility.Hidden;
                    SwitchDownloadButton.Visibility = Visibility.Visible;
                    SwClient.CancelAsync();
                }
            }
            else
            {
                // A hash mismatch removes the file so it cannot be installed. File.Delete does
                // nothing when the file is already absent.
                File.Delete(GetSwitchBin);
                SwitchDownloadProgressBar.Visibility = Visibility.Hidden;
                SwitchDownloadButton.Visibility = Visibility.Visible;
                SwitchVersionAvailable.Text = translation._switch.updateFailedTitle;
            }

            // SwClient is the client created for this download, so this detaches the handler and
            // frees the client whatever the outcome.
            SwClient.DownloadFileCompleted -= SwitchWebClient_DownloadFileCompleted;
            SwClient.Dispose();
        }

        /// <summary>
        /// Runs on the worker thread and blocks on the install task. The UI work is pushed to the
        /// dispatcher.
        /// </summary>
        private void SwitchInstallerWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                Dispatcher.Invoke(() => StartedInstallationUI());
                SwitchInstallUtils.SwitchInstallHandler(SwitchLoginUserControl.SwitchToken).GetAwaiter().GetResult();
                // The async lambda binds to the Func<Task> overload of Invoke, so the returned
                // task is waited on and the reboot request finishes before DoWork returns. The
                // worker thread is not the UI thread, so waiting on it does not stall the lambda's
                // continuations.
                Dispatcher.Invoke(async () =>
                {
                    if (SwitchInstallUtils.InstallationFailed)
                    {
                        // CancelAsync only sets CancellationPending on the workers; it does not
                        // stop running code.
                        switchInstallerWorker.CancelAsync();
                        switchworker.CancelAsync();
                        SwitchInstallationFailedUI();
                    }
                    else
                    {
                        SwitchVersionAvailable.Text = translation.switchUpdate.restarting;
                        await SwitchInstallUtils.SwitchRebootHandler(SwitchLoginUserControl.SwitchToken);
                    }
                }).GetAwaiter().GetResult();
            }
            catch
            {
                // Because the exception is handled here, RunWorkerCompleted receives no Error and
                // takes its first branch.
                Dispatcher.Invoke(() => SwitchVersionAvailable.Text = translation.acs.installationFailed.title);
            }
        }

        /// <summary>
        /// On success, SwitchBootTimer watches for the switch to come back.
        /// SwitchBootTimer_SwitchResponseReceivedEvent redraws when it answers, and
        /// SwitchBootTimer_SwitchTimerLapsReached reports failure when the laps run out.
        /// </summary>
        private void SwitchInstallerWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                _switchBootTimer.SwitchResponseReceivedEvent += SwitchBootTimer_SwitchResponseReceivedEvent;
                _switchBootTimer.SwitchTimerLapsReached += SwitchBootTimer_SwitchTimerLapsReached;

                _switchBootTimer.StartSwitchTimer(100000, 100000, 4, async () =>
                {
                    _switchBootTimer.PingSwitch(LastKnownSwitchIP);
                    return;
                });

                // Switchworker_DoWork is detached here. SwitchDownloadButton_Click attaches it
                // again before the next download.
                switchInstallerWorker.Dispose();
                // After disposal, the next download click reattaches Switchworker_DoWork before
                // running the worker.
                switchworker.Dispose();
                switchworker.DoWork -= Switchworker_DoWork;
            }
            else
            {
                SwitchNotFoundUI();
            }

        }

        /// <summary>
        /// Marshalled to the UI thread at Background priority. SwitchUI, called inside
        /// SwitchNotFoundUI, queues its own work at that same priority, so it runs after
        /// timerExpired is set below and takes its short path.
        /// </summary>
        private void SwitchBootTimer_SwitchTimerLapsReached()
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                SwitchNotFoundUI();
                timerExpired = true;
                _switchBootTimer.StopSwitchTimer();
                _switchBootTimer.SwitchResponseReceivedEvent -= SwitchBootTimer_SwitchResponseReceivedEvent;
                _switchBootTimer.SwitchTimerLapsReached -= SwitchBootTimer_SwitchTimerLapsReached;
            }));
        }

        /// <summary>
        /// The install flags are cleared before SwitchUI, otherwise SwitchUI would take its
        /// install/reboot early return and skip detection.
        /// </summary>
        private void SwitchBootTimer_SwitchResponseReceivedEvent(string switch_Ip)
        {
            SwitchInstallUtils.Rebooting = false;
            SwitchInstallUtils.Installing = false;
            LoadingSwitchRing.Visibility = Visibility.Hidden;
            SwitchUI();
            _switchBootTimer.SwitchTimerLapsReached -= SwitchBootTimer_SwitchTimerLapsReached;
            _switchBootTimer.SwitchResponseReceivedEvent -= SwitchBootTimer_SwitchResponseReceivedEvent;
        }

        /// <summary>
        /// With a known installed version, the interface button becomes the default button, so
        /// Enter activates it. Without one, both buttons are hidden.
        /// </summary>
        private void DownloadButtonDisabledUI()
        {
            SwitchDownloadButton.IsEnabled = false;
            SwitchDownloadButton.Visibility = Visibility.Collapsed;
            if (!string.IsNullOrEmpty(CurrentInstalledSwitchFW))
            {
                OpenSwitchInterfaceButton.Visibility = Visibility.Visible;
                OpenSwitchInterfaceButton.IsDefault = true;
            }
            else
            {
                OpenSwitchInterfaceButton.Visibility = Visibility.Collapsed;
                SwitchDownloadButton.Visibility = Visibility.Hidden;
                this.LoadingSwitchRing.VerticalAlignment = VerticalAlignment.Bottom;
            }

        }

        public void SwitchDownloadProgressUI()
        {
            SwitchDownloadButton.Visibility = Visibility.Hidden;
            SwitchDownloadProgressBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Also deletes any partial firmware file so a later hash check cannot read it.
        /// </summary>
        private void SwitchDownloadFailedUI()
        {
            switchworker.CancelAsync();
            SwitchVersionAvailable.Text = translation._switch.updateFailedTitle;
            LoadingSwitchRing.Visibility = Visibility.Hidden;
            SwitchDownloadButton.Visibility = Visibility.Visible;
            if (File.Exists(GetSwitchBin))
            {
                File.Delete(GetSwitchBin);
            }
        }

        /// <summary>
        /// Resetting to Initial makes the next click on SwitchDownloadButton start a fresh download
        /// instead of opening the login popup.
        /// </summary>
        private void SwitchInstallationFailedUI()
        {
            SwitchVersionAvailable.Text = translation.acs.installationFailed.title;
            SwitchDownloadButton.Content = translation.acs.download.downloadText;
            RefreshButtonViewBox.Visibility = Visibility.Visible;
            LoadingSwitchRing.Visibility = Visibility.Collapsed;
            OpenSwitchInterfaceButton.Visibility = Visibility.Collapsed;
            SwitchDownloadButton.Visibility = Visibility.Collapsed;
            SwitchLoginUserControl.CurrentState = SwitchLoginUserControl.SwitchAuthorizationState.Initial;
        }

        /// <summary>
        /// The Text assignment is replaced by the inlines built after it, so the final content is
        /// two runs: the label, then the version number coloured RGB(6,156,219).
        /// SwitchVersionNumber also keeps the plain version.
        /// </summary>
        private void AddInlines()
        {
            SwitchVersionAvailable.Text = translation.switchUpdate.publishedVersion + _latestPublishedSwitchInfo.Version;
            SwitchVersionNumber.Text = _latestPublishedSwitchInfo.Version;
            SwitchVersionAvailable.Inlines.Clear();
            SwitchVersionAvailable.Inlines.Add(new Run(translation.switchUpdate.publishedVersion));
            SwitchVersionAvailable.Inlines.Add(new Run(SwitchVersionNumber.Text) { Foreground = new SolidColorBrush(Color.FromRgb(6, 156, 219)) });
        }
        /// <summary>
        /// SwitchUI only queues its work on the dispatcher, so the visibility changes below apply
        /// first and the queued redraw may change them afterwards.
        /// </summary>
        public void SwitchNotFoundUI()
        {
            UIManager.MessageBox("Couldn't connect to the switch. Click Refresh to retry the connection.", "",
            MessageBoxButton.OK, ZalroRia.CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
            SwitchCurrentVersion.Text = translation.switchUpdate.switchUnavailable;
            SwitchUI();
            LoadingSwitchRing.Visibility = Visibility.Collapsed;
            SwitchDownloadButton.Visibility = Visibility.Collapsed;
            OpenSwitchInterfaceButton.Visibility = Visibility.Collapsed;
            RefreshButtonViewBox.Visibility = Visibility.Visible;
        }

        private void StartedInstallationUI()
        {
            OpenSwitchInterfaceButton.Visibility = Visibility.Hidden;
            SwitchDownloadProgressBar.Visibility = Visibility.Hidden;
            LoadingSwitchRing.VerticalAlignment = VerticalAlignment.Center;
            LoadingSwitchRing.Visibility = Visibility.Visible;
            SwitchVersionAvailable.Text = translation.switchUpdate.updating;
            SwitchDownloadButton.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Returns SHA-256 as 64 lowercase hex characters: BitConverter gives "AB-CD-…", which
        /// becomes "abcd…". It throws if the file cannot be opened.
        /// </summary>
        private static string GetChecksum(string firmwarePath)
        {
            using (var sha256 = SHA256.Create())
            {
                using (var stream = File.OpenRead(firmwarePath))
                {
                    var hash = sha256.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", "").ToLower();
                }
            }
        }

        public async Task<string> GetCurrentSwitchFWVersionAsync(string SwitchIP)
        {
            CurrentInstalledSwitchFW = null;
            var switch_fw = $"{DeterminedProtocol}{SwitchIP}/api/toolkit/informationabout/?format=json";
            try
            {
                using (var httpClient = new HttpClient(DetermineProtocol.HttpFlagHandler(DetermineProtocol.IsInsecure)))
                {
                    var response = await httpClient.GetStringAsync(switch_fw);
                    var jsonSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var deserializedResponse = jsonSerializer.Deserialize<List<SwitchApiData>>(response);
                    // Only the first entry's version is used. An empty list returns null.
                    if (deserializedResponse.Count > 0)
                    {
                        CurrentInstalledSwitchFW = deserializedResponse[0].version;
                    }
                }
            }
            catch
            {
                return null;
            }

            return CurrentInstalledSwitchFW;
        }

        /// <summary>
        /// Probes the switch with the current protocol and a 5-second timeout. On any failure the
        /// protocol is determined again and the URL is rebuilt. OpenSwitchCompleted restores the
        /// button on every path.
        /// </summary>
        public async void OpenSwitchInterface()
        {
            var SwitchUrl = DeterminedProtocol + LastKnownSwitchIP;
            try
            {
                // Create a web request to the provided URL
                var webRequest = (HttpWebRequest)WebRequest.Create(SwitchUrl);
                webRequest.Timeout = 5000; // Set a timeout of 5 seconds

                // Get the web response
                using (var response = (HttpWebResponse)webRequest.GetResponse())
                {
                    // Check if the response status code indicates success (HTTP 200)
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // If the probe succeeds but reachability fails, nothing opens and no
                        // message is shown.
                        if (NetworkUtils.CheckForConnection(LastKnownSwitchIP))
                        {
                            NetworkUtils.OpenUrl(SwitchUrl);
                        }
                    }
                    else
                    {
                        // Throw an exception for a non-success status code
                        throw new Exception();
                    }
                }
            }
            catch
            {
                // A null protocol here is routed to the unavailable message by the check below.
                DeterminedProtocol = await DetermineProtocol.DetermineProtocolAsync();
                SwitchUrl = DeterminedProtocol + LastKnownSwitchIP;
                try
                {
                    if (NetworkUtils.CheckForConnection(LastKnownSwitchIP) && DeterminedProtocol != null)
                    {
                        NetworkUtils.OpenUrl(SwitchUrl);
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
                catch
                {
                    UIManager.MessageBox("The switch is unavailable. Wait a few minutes before restarting TELVONEX Recorder Toolbox.", "",
                    MessageBoxButton.OK, ZalroRia.CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
                }
            }
            OpenSwitchCompleted();
        }

        /// <summary>
        /// A null published info or an invalid path both end in the catch and show a message.
        /// </summary>
        private void SwitchReleseNotesLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(_latestPublishedSwitchInfo.ReleaseNotesPath);
            }
            catch
            {
                UIManager.MessageBox("Couldn’t open release notes. Try again later", "",
                MessageBoxButton.OK, ZalroRia.CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
            }
        }

        /// <summary>
        /// The version dots become underscores, and the brand prefix is dropped from the model
        /// name. Model "TELVONEX R8" with version "1.2.3" gives "R8_1_2_3".
        /// </summary>
        private string ModelStringModificator()
        {
            var version = _latestPublishedSwitchInfo.Version.Replace(".", "_");
            return MyModel.ModelName.Replace("TELVONEX ", "") + "_" + version;
        }

        /// <summary>
        /// One button serves both download and update. After a verified download, or after an
        /// error, it opens the login popup instead of downloading.
        /// </summary>
        public void SwitchDownloadButton_Click(Object sender, RoutedEventArgs e)
        {
            if (SwitchLoginUserControl.CurrentState == SwitchLoginUserControl.SwitchAuthorizationState.Downloaded ||
                SwitchLoginUserControl.CurrentState == SwitchLoginUserControl.SwitchAuthorizationState.Error)
            {
                ShowLoginPopup();
            }
            else
            {
                // The handler is detached before it is added, so it is attached only once. A click
                // while the worker is busy is ignored.
                if (!switchworker.IsBusy)
                {
                    switchworker.DoWork -= Switchworker_DoWork;
                    switchworker.DoWork += Switchworker_DoWork;
                    switchworker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Detection starts when the control is loaded, not in the constructor.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SwitchUI();
        }

        /// <summary>
        /// The button is hidden and the ring shown before OpenSwitchInterface runs.
        /// OpenSwitchCompleted reverses both.
        /// </summary>
        private void OpenSwitchInterfaceButton_Click(object sender, RoutedEventArgs e)
        {
            OpenSwitchInterfaceButton.Visibility = Visibility.Hidden;
            LoadingSwitchRing.Visibility = Visibility.Visible;
            OpenSwitchInterface();
        }

        private void OpenSwitchCompleted()
        {
            LoadingSwitchRing.Visibility = Visibility.Hidden;
            OpenSwitchInterfaceButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clearing timerExpired lets SwitchUI run full detection again after the boot timer has
        /// given up.
        /// </summary>
        private void RefreshSwitchUI_Click(object sender, RoutedEventArgs e)
        {
            timerExpired = false;
            RefreshButtonViewBox.Visibility = Visibility.Collapsed;
            SwitchUI();
        }

    }
}
