/*
 * Shows the firmware version installed on the network switch beside the latest published version,
 * and runs the firmware download, SHA-256 check, install and reboot. SwitchUI is the central
 * refresh. On the dispatcher it checks the install, download and timer flags, fetches the
 * published info, asks SwitchDetection for the switch status, and hands off to one of three case
 * methods that set the buttons, progress bar and loading ring. The download button either starts
 * Switchworker, whose WebClient completion handler checks the file's hash, or, once the state is
 * Downloaded or Error, starts switchInstallerWorker to install and reboot. After that, the shared
 * SwitchBootTimer waits for the switch to answer again. Static fields carry the switch address,
 * the URL prefix, the installed version and the firmware path between methods.
 */
using ZalroRia.DataModels;
using ZalroRia.Pages;
using ZalroRia.Settings;
using ZalroRia.SwitchUtils;
using ZalroRia.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZalroRia.Controls
{
    /// <summary>
    /// Interaction logic for SwitchUserControl.xaml
    /// </summary>
    public partial class SwitchUserControl : UserControl
    {
        /// <summary>
        /// When true, SwitchUICaseSwitchDetectionEmptyOrNull does nothing, so no booting UI is
        /// shown and no boot timer starts.
        /// </summary>
        public static bool SwitchTimerOn = false;
        /// <summary>
        /// Full path of the firmware file being downloaded. It is set in SwitchFwDownloadHandler,
        /// hashed by the completion handler, and deleted on a hash mismatch or a failed start.
        /// </summary>
        public static string GetSwitchBin;
        /// <summary>
        /// Version string read from the switch, or null when the switch did not answer. It decides
        /// whether the open-interface button is shown, and IsUpdateAvailable parses it with
        /// Version.Parse.
        /// </summary>
        public static string CurrentInstalledSwitchFW { get; set; }
        /// <summary>
        /// The firmware file and the release-notes text file are both written to this folder.
        /// </summary>
        private readonly string downloadFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Downloads";
        public BackgroundWorker Switchworker = new BackgroundWorker();
        /// <summary>
        /// Set to true only after a download whose hash matches. While it is true, SwitchUI stops
        /// early so a refresh cannot overwrite the update-ready UI. DownloadButtonDisabledUI, the
        /// timer-expired handler and the switch-response handler clear it.
        /// </summary>
        private bool _isDownloadCompleted;
        private SwitchDetection _switchDetection;
        private BackgroundWorker switchInstallerWorker = new BackgroundWorker();
        /// <summary>
        /// Limits NetworkAvailabilityChanged to one SwitchUI call per two-second window.
        /// </summary>
        private bool _isSwitchUINetworkActivityOngoing;
        /// <summary>
        /// Set when the boot timer runs out of laps. SwitchUI then only shows the published version
        /// until the refresh button clears the flag.
        /// </summary>
        private bool timerExpired;
        private readonly Translations translation = Configuration.AppInfo.Translation;
        public static string LastKnownSwitchIP;
        /// <summary>
        /// One timer instance serves both the boot wait (Empty/Null status) and the post-install
        /// wait. Its event handlers are added when it starts and removed when the waits end.
        /// </summary>
        private SwitchUtils.SwitchBootTimer _switchBootTimer;
        /// <summary>
        /// SwitchUI and IsUpdateAvailable check IsBusy so that a refresh does not touch the UI
        /// while firmware is downloading. SwitchFwDownloadHandler replaces the instance for each
        /// download.
        /// </summary>
        private WebClient switchWebClient;
        /// <summary>
        /// Published version, download path, hash and release-notes path from the publication API.
        /// It is null when the API returned nothing, so readers check for null before using
        /// Version.
        /// </summary>
        private SwitchVersionInfo _latestPublishedSwitchInfo;
        public SwitchApiHandler ApiHandler = new SwitchApiHandler();
        /// <summary>
        /// Prepended directly to the switch IP to build every URL, so it has to contain the full
        /// scheme prefix.
        /// </summary>
        public static string DeterminedProtocol = string.Empty;

        public SwitchUserControl()
        {
            // InitializeComponent must run first, because every later line reads or writes named
            // controls.
            InitializeComponent();
            LastKnownSwitchIP = LoadLastKnownIp();
            _switchBootTimer = new SwitchUtils.SwitchBootTimer();
            _switchDetection = new SwitchDetection(); switchWebClient = new WebClient();
            // Runs on the thread pool without being awaited. RefreshDataAsync writes to controls
            // only through the dispatcher, which is why it can start off the UI thread.
            Task.Run(() => RefreshDataAsync());
            // Any change in internet availability triggers SwitchUI, throttled by
            // NetworkAvailabilityChanged.
            NetworkUtils.OnInternetAvailabilityChanged += NetworkAvailabilityChanged;
            SwitchDownloadButton.Content = translation.UpdateControls.Download;
            SwitchCurrentVersion.Text = translation.SwitchControl.DeterminingVersion;
            SwitchReleaseNoteText.Text = translation.UpdateControls.ReadReleaseNotes;
            // The release-notes link stays disabled until a switch version and internet access
            // have both been confirmed.
            OnlineUIState(false);
            OpenSwitchInterfaceButton.Visibility = Visibility.Hidden;
            SwitchHeader.Text = translation.SwitchControl.BuiltInSwitch;
            OpenSwitchInterfaceButton.Content = translation.UpdateControls.Configure;
            SwitchDownloadButton.Content = translation.UpdateControls.Download;
            SwitchVersionAvailable.TextWrapping = System.Windows.TextWrapping.Wrap;
            SwitchVersionAvailable.Text = translation.SwitchControl.DeterminingVersion;
            switchInstallerWorker.DoWork += SwitchInstallerWorker_DoWork;
            switchInstallerWorker.RunWorkerCompleted += SwitchInstallerWorker_RunWorkerCompleted;
            // Both workers accept cancellation, because BackgroundWorker.CancelAsync throws when
            // WorkerSupportsCancellation is false, and the failure paths call it.
            switchInstallerWorker.WorkerSupportsCancellation = true;
            Switchworker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Without internet it shows the no-internet text and leaves _latestPublishedSwitchInfo
        /// unchanged. Otherwise it replaces the field with the API result. A null result sets the
        /// field to null but leaves the text as it was.
        /// </summary>
        private async Task RefreshDataAsync()
        {
            if (!NetworkUtils.IsInternetAvailable)
            {
                await Application.Current.Dispatcher.InvokeAsync((Action)(() =>
                {
                    SwitchVersionAvailable.Text = translation.UpdateControls.NoInternet;
                }));

                return;
            }
            _latestPublishedSwitchInfo = await SwitchPubToolApiService.GetPublishedSwitchInfoFromApi();
            if (_latestPublishedSwitchInfo != null)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    SwitchVersionAvailable.Text = translation.UpdateControls.VersionAvailable + _latestPublishedSwitchInfo.Version;
                });
            }
        }

        /// <summary>
        /// Reads the SwitchIp value from the current user's registry. It falls back to
        /// NvrModel.DefaultSwitchIp when the value is missing, empty, not parseable as an IP
        /// address, or when reading throws. For example, a stored "abc" gives the default.
        /// </summary>
        private static string LoadLastKnownIp()
        {
            try
            {
                string ip = Utils.RegistryUtils.GetCurrentUserString("SwitchIp", null);
                if (!string.IsNullOrEmpty(ip) && IPAddress.TryParse(ip, out _))
                    return ip;

                return NvrModel.DefaultSwitchIp;
            }
            catch
            {
                return NvrModel.DefaultSwitchIp;
            }
        }

        /// <summary>
        /// Only the release-notes link depends on this state.
        /// </summary>
        private void OnlineUIState(bool isEnabled) { SwitchReleseNotesLink.IsEnabled = isEnabled; }

        /// <summary>
        /// The whole body runs on the dispatcher at Background priority. The order of the early
        /// exits matters: an expired timer, then an install or reboot in progress, then a completed
        /// download, then a busy download. Only after these checks does it refresh the published
        /// info and detect the switch.
        /// </summary>
        private async void SwitchUI()
        {

            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Once the boot timer has given up, only the published version is shown.
                // RefreshSwitchUI_Click clears this flag.
                if (timerExpired)
                {
                    SwitchVersionAvailable.Text = translation.UpdateControls.VersionAvailable + _latestPublishedSwitchInfo.Version;
                    OnlineUIState(false);
                    return;
                }

                bool isOnline = NetworkUtils.IsInternetAvailable;
                // True while either version text still shows the placeholder, meaning nothing has
                // been determined yet.
                bool isOffline = SwitchVersionAvailable.Text == translation.SwitchControl.DeterminingVersion || SwitchCurrentVersion.Text == translation.SwitchControl.DeterminingVersion;
                RefreshButtonViewBox.Visibility = Visibility.Collapsed;
                // The open button becomes the Enter-key default only when the download button is
                // not visible.
                OpenSwitchInterfaceButton.IsDefault = SwitchDownloadButton.Visibility != Visibility.Visible;
                if (!isOnline && (CurrentInstalledSwitchFW != null))
                {
                    DownloadButtonDisabledUI();
                }
                if (isOffline || !isOnline)
                {
                    OnlineUIState(false);
                }
                // During an install or reboot both buttons are hidden, so neither a second install
                // nor an interface open can start. The release-notes link follows internet
                // availability.
                if (SwitchInstallUtils.Installing || SwitchInstallUtils.Rebooting)
                {
                    SwitchDownloadButton.IsEnabled = false;
                    SwitchDownloadButton.Visibility = Visibility.Hidden;
                    OpenSwitchInterfaceButton.Visibility = Visibility.Hidden;
                    if (isOnline) { OnlineUIState(true); }
                    else { OnlineUIState(false); }
                    return;
                }
                // Keeps the update-ready UI and reasserts the Downloaded state, so that the next
                // button click runs the installer.
                if (_isDownloadCompleted)
                {
                    SwitchLoginUserControl.CurrentState = SwitchLoginUserControl.SwitchAuthorizationState.Downloaded;
                    return;
                }
                // While firmware is downloading, the refresh stops here so the progress bar is not
                // replaced.
                if (switchWebClient.IsBusy) { return; }
                await RefreshDataAsync();
                SwitchDetection.SwitchDetectionStatus switchInfoStatus = await _switchDetection.RetrieveSwitchStatusAsync();
                // Any status value not listed here leaves the UI unchanged.
                switch (switchInfoStatus)
                {
                    case SwitchDetection.SwitchDetectionStatus.SingleIp:
                        await SwitchUICaseSwitchDetectionSingleIpAsync(isInternetAvailable: isOnline);
                        break;
                    case SwitchDetection.SwitchDetectionStatus.MultipleIPs:
                    case SwitchDetection.SwitchDetectionStatus.NICUplinkDisabled:
                        SwitchUICaseSwitchDetectionVersionNotAvailable(isOnline, switchInfoStatus);
                        break;
                    case SwitchDetection.SwitchDetectionStatus.Null:
                    case SwitchDetection.SwitchDetectionStatus.Empty:
                        SwitchUICaseSwitchDetectionEmptyOrNull(isOnline);
                        break;
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Compares the versions with System.Version, so each component is compared as a number.
        /// For example, 1.10.0 is newer than 1.9.0, even though a string comparison says otherwise.
        /// It also changes the UI: if the published version is newer, it enables download and shows
        /// the open button as non-default; otherwise it applies the disabled-download UI.
        /// </summary>
        private bool IsUpdateAvailable(string latestPublishedVersion)
        {
            // No result and no UI change while a download is running.
            if (switchWebClient.IsBusy) { return false; }
            var latestFirmware = Version.Parse(latestPublishedVersion);
            var currentFirmware = Version.Parse(CurrentInstalledSwitchFW);
            if ((latestFirmware > currentFirmware))
            {
                SwitchDownloadButton.IsEnabled = true;
                OpenSwitchInterfaceButton.Visibility = Visibility.Visible;
                OpenSwitchInterfaceButton.IsDefault = false;
                return true;
            }
            DownloadButtonDisabledUI();
            return false;
        }

        private async Task SwitchUICaseSwitchDetectionSingleIpAsync(bool isInternetAvailable)
        {
            // Must run before the version query, because GetCurrentSwitchFWVersionAsync builds its
            // URL from DeterminedProtocol.
            DeterminedProtocol = await SwitchUtils.DetermineProtocol.DetermineProtocolAsync();
            LoadingSwitchRing.Visibility = Visibility.Hidden;
            CurrentInstalledSwitchFW = await GetCurrentSwitchFWVersionAsync(LastKnownSwitchIP);
            if ((!string.IsNullOrEmpty(CurrentInstalledSwitchFW) & isInternetAvailable))
            {
                // Starts disabled; IsUpdateAvailable enables it again only when the published
                // version is newer.
                SwitchDownloadButton.IsEnabled = false;
                if (_latestPublishedSwitchInfo != null && IsUpdateAvailable(_latestPublishedSwitchInfo.Version))
                {
                    SwitchDownloadButton.Visibility = Visibility.Visible;
                }
                OnlineUIState(true);
                SwitchCurrentVersion.Text = translation.UpdateControls.Version + CurrentInstalledSwitchFW;
                // The second fetch confirms that the publication service still answers. A null
                // result shows service-unavailable and turns download off.
                _latestPublishedSwitchInfo = await SwitchPubToolApiService.GetPublishedSwitchInfoFromApi();
                if (_latestPublishedSwitchInfo == null)
                {
                    SwitchVersionAvailable.Text = translation.UpdateControls.ServiceUnavailable;
                    DownloadButtonDisabledUI();
                    OnlineUIState(false);
                }
            }
            else
            {
                // The switch did not return a version, so only the refresh button is offered. With
                // a version but no internet, the version is shown and download stays off.
                if (string.IsNullOrEmpty(CurrentInstalledSwitchFW))
                {
                    SwitchCurrentVersion.Text = translation.SwitchControl.SwitchUnavailable;
                    RefreshButtonViewBox.Visibility = Visibility.Visible;
                    OpenSwitchInterfaceButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    SwitchCurrentVersion.Text = translation.UpdateControls.Version + CurrentInstalledSwitchFW;
                    DownloadButtonDisabledUI();
                }
                if (isInternetAvailable) { await RefreshDataAsync(); }
                OnlineUIState(false);
            }
        }

        /// <summary>
        /// Used when several switch addresses were found or the uplink is disabled. No single
        /// switch can be queried, so no version is read. The available-version text shows the
        /// published version when online and known; otherwise it shows the status enum's name.
        /// </summary>
        private void SwitchUICaseSwitchDetectionVersionNotAvailable(bool isOnline, SwitchDetection.SwitchDetectionStatus switchInfoStatus)
        {
            SwitchCurrentVersion.Text = translation.SwitchControl.SwitchUnavailable;
            SwitchVersionAvailable.Text = isOnline && _latestPublishedSwitchInfo != null ? translation.UpdateControls.VersionAvailable + _latestPublishedSwitchInfo.Version : switchInfoStatus.ToString();
            LoadingSwitchRing.Visibility = Visibility.Collapsed;
            OpenSwitchInterfaceButton.Visibility = Visibility.Collapsed;
            SwitchDownloadButton.IsEnabled = false;
            RefreshButtonViewBox.Visibility = Visibility.Visible;
            OnlineUIState(false);
            if (switchInfoStatus == SwitchDetection.SwitchDetectionStatus.NICUplinkDisabled)
            {
                // The message box appears only for the disabled-uplink status, not for multiple
                // IPs.
                UIManager.MessageBox("The switch is disabled. Check that your environment is set up correctly", "", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
            }
        }

        /// <summary>
        /// Treats a missing switch as still booting. On each timer tick it pings the last known IP.
        /// If that fails, it rediscovers addresses and adopts one only when exactly one is found,
        /// storing it in the registry. Either success stops the timer and refreshes the UI. If the
        /// timer runs out of laps, SwitchBootTimer_SwitchTimerLapsReached shows the not-found UI.
        /// </summary>
        private void SwitchUICaseSwitchDetectionEmptyOrNull(bool isOnline)
        {
            if (!SwitchTimerOn)
            {
                SwitchCurrentVersion.Text = translation.UpdateControls.Booting;
                SwitchVersionAvailable.Text = isOnline && _latestPublishedSwitchInfo != null ? translation.UpdateControls.VersionAvailable + _latestPublishedSwitchInfo.Version : translation.UpdateControls.NoInternet;
                OnlineUIState(false);
                LoadingSwitchRing.Visibility = Visibility.Visible;
                LoadingSwitchRing.VerticalAlignment = VerticalAlignment.Center;
                SwitchDownloadButton.Visibility = Visibility.Hidden;
                // Subscribed each time this branch starts the timer. The lap-reached handler
                // removes its own subscription when it runs.
                _switchBootTimer.SwitchTimerLapsReached += SwitchBootTimer_SwitchTimerLapsReached;
                _switchBootTimer.StartSwitchTimer(1000, 15000, 40, async () =>
                {
                    // The ping runs on the thread pool so the tick does not block the thread it
                    // runs on.
                    if (await Task.Run(() => NetworkUtils.CheckForConnectionWithPing(LastKnownSwitchIP)))
                    {
                        _switchBootTimer.StopSwitchTimer();
                        SwitchUI();
                        return;
                    }
                    string[] ipArray = await Task.Run(() => SwitchDetection.GetSwitchIp());
                    // Zero or several addresses leave the timer running for the next tick.
                    if (ipArray.Length == 1)
                    {
                        LastKnownSwitchIP = ipArray[0];
                        SwitchDetection.SaveSwitchIpToRegistry(ipArray[0]);
                        _switchBootTimer.StopSwitchTimer();
                        SwitchUI();
                    }
                });
            }
        }

        /// <summary>
        /// The argument is not used, because SwitchUI reads the current network state itself. The
        /// first event runs SwitchUI and sets the flag. Events within the next two seconds are
        /// dropped until the continuation clears the flag on the thread pool.
        /// </summary>
        private void NetworkAvailabilityChanged(bool isInternetAvailable)
        {
            if (!_isSwitchUINetworkActivityOngoing)
            {
                SwitchUI();
                _isSwitchUINetworkActivityOngoing = true;
                Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    _isSwitchUINetworkActivityOngoing = false;
                });
            }
        }

        /// <summary>
        /// The worker thread only waits on a blocking Invoke, and the body runs on the UI thread.
        /// The download itself runs asynchronously in WebClient. An exception while starting it
        /// shows the failed UI, which also deletes any file at GetSwitchBin.
        /// </summary>
        private void Switchworker_DoWork(object sender, DoWorkEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                SwitchDownloadProgressUI();
                try { SwitchFwDownloadHandler(); }
                catch
                {
                    SwitchVersionAvailable.HorizontalAlignment = HorizontalAlignment.Center;
                    SwitchVersionAvailable.VerticalAlignment = VerticalAlignment.Center;
                    SwitchDownloadFailedUI();
                }
            }));
        }

        /// <summary>
        /// The target path is the Downloads folder plus a fixed prefix, the published version and
        /// ".bin". For example, version 2.1.0 gives a name ending in "_2.1.0.bin". Assigning the
        /// new client to switchWebClient lets the IsBusy checks in SwitchUI and IsUpdateAvailable
        /// see this download.
        /// </summary>
        private void SwitchFwDownloadHandler()
        {
            SwitchVersionAvailable.Text = translation.SwitchControl.DownloadingFirmware;
            OpenSwitchInterfaceButton.Visibility = Visibility.Hidden;
            Uri url = new Uri(_latestPublishedSwitchInfo.Path);
            GetSwitchBin = downloadFolder + @"/S22_switch_" + _latestPublishedSwitchInfo.Version + ".bin";
            using (WebClient SwitchWebPackage = switchWebClient = new WebClient())
            {
                switchWebClient.DownloadProgressChanged += SwitchWebClient_DownloadProgressChanged;
                switchWebClient.DownloadFileCompleted += SwitchWebClient_DownloadFileCompleted;
                switchWebClient.DownloadFileAsync(url, GetSwitchBin);
            }
        }

        /// <summary>
        /// Copies WebClient's 0–100 percentage straight into the progress bar.
        /// </summary>
        private void SwitchWebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e) { SwitchDownloadProgressBar.Value = e.ProgressPercentage; }

        /// <summary>
        /// The hash is computed only when the download neither failed nor was cancelled; otherwise
        /// the checksum is null. The comparison ignores case, so a published hash in uppercase hex
        /// still matches GetChecksum's lowercase output. string.Equals treats two nulls as equal,
        /// so the inner error branch is reached only when both the checksum and the published hash
        /// are null.
        /// </summary>
        private void SwitchWebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                string checksum = e.Error == null && !e.Cancelled ? GetChecksum(GetSwitchBin) : null;
                OpenSwitchInterfaceButton.Visibility = Visibility.Visible;
                if (string.Equals(checksum, _latestPublishedSwitchInfo.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    if (e.Error == null)
                    {
                        _isDownloadCompleted = true;
                        SwitchDownloadButton.IsEnabled = true;
                        OpenSwitchInterfaceButton.IsDefault = false;
                        SwitchVersionAvailable.Text = translation.UpdateControls.UpdateReady;
                        SwitchDownloadProgressBar.Visibility = Visibility.Collapsed;
                        SwitchDownloadButton.Visibility = Visibility.Visible;
                        SwitchDownloadButton.Content = translation.UpdateControls.Update;
                        // With this state, the next click on the button, now labelled Update, runs
                        // the installer instead of downloading again.
                        SwitchLoginUserControl.CurrentState = SwitchLoginUserControl.SwitchAuthorizationState.Downloaded;
                        try
                        {
                            // The release notes are fetched synchronously. If that fails, only a
                            // message is shown, and the firmware download still counts as
                            // complete.
                            WebClient client = new WebClient();string releaseNotesContents = client.DownloadString(_latestPublishedSwitchInfo.ReleaseNotesPath);
                            // The file name is the model name without the "TELVONEX " prefix, then
                            // the version with dots turned into underscores. For example, version
                            // 3.0.1 gives "<model>_3_0_1_release_notes.txt".
                            File.WriteAllText(downloadFolder + "\\" + ModelStringModificator() + "_release_notes.txt", releaseNotesContents);
                        }
                        catch
                        {
                            UIManager.MessageBox("Couldn’t download release notes. Try again later", "", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
                        }
                    }
                    else
                    {
                        SwitchVersionAvailable.Text = translation.UpdateControls.DownloadFailed;
                        SwitchDownloadProgressBar.Visibility = Visibility.Collapsed;
                        SwitchDownloadButton.Visibility = Visibility.Visible;
                        switchWebClient.CancelAsync();
                    }
                }
                else
                {
                    // A file that failed verification is deleted, so it cannot be installed later.
                    File.Delete(GetSwitchBin);
                    SwitchDownloadProgressBar.Visibility = Visibility.Collapsed;
                    SwitchDownloadButton.Visibility = Visibility.Visible;
                    SwitchVersionAvailable.Text = translation.UpdateControls.DownloadFailed;
                }
                // Each completion detaches this handler and disposes the client, so the next
                // download starts with a new client.
                switchWebClient.DownloadFileCompleted -= SwitchWebClient_DownloadFileCompleted;
                switchWebClient.Dispose();
            }
            catch { switchWebClient.CancelAsync(); }
        }

        /// <summary>
        /// Runs on the worker thread and reaches controls through Dispatcher.Invoke.
        /// GetAwaiter().GetResult() blocks until the install finishes and rethrows the original
        /// exception, not an AggregateException, into the catch below. The second Invoke returns
        /// when its async lambda reaches its first await, so the reboot call can still be running
        /// after DoWork ends.
        /// </summary>
        private void SwitchInstallerWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                Dispatcher.Invoke(() => { StartedInstallationUI(); });
                SwitchInstallUtils.SwitchInstallHandler(SwitchTokenManager.SecureToken).GetAwaiter().GetResult();
                Dispatcher.Invoke(async () =>
                {
                    if (SwitchInstallUtils.InstallationFailed)
                    {
                        // On failure both workers are cancelled and the failed UI resets the
                        // authorization state to Initial.
                        switchInstallerWorker.CancelAsync();
                        Switchworker.CancelAsync();
                        SwitchInstallationFailedUI();

                    }
                    else
                    {
                        SwitchVersionAvailable.Text = translation.UpdateControls.Restarting;
                        await SwitchInstallUtils.SwitchRebootHandler(SwitchTokenManager.SecureToken);
                        ApiHandler.StopApiPolling();
                    }
                });
            }
            catch
            {
                // This catch handles the exception, so RunWorkerCompleted sees e.Error as null and
                // still starts SwitchTimer.
                Dispatcher.Invoke(() => { SwitchVersionAvailable.Text = translation.UpdateControls.InstallationFailed; });
            }
        }

        /// <summary>
        /// On success it starts waiting for the switch to come back and disposes the workers. It
        /// detaches the download handler, which SwitchDownloadButton_Click attaches again before
        /// its next run. A worker error shows the not-found UI instead.
        /// </summary>
        private void SwitchInstallerWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                SwitchTimer();
                switchInstallerWorker.Dispose();
                Switchworker.Dispose();
                Switchworker.DoWork -= Switchworker_DoWork;
            }
            else
            {
                SwitchNotFoundUI();
            }
        }

        /// <summary>
        /// Subscribes both events and then starts the timer with 100000, 100000 and 4. Each tick
        /// only pings. A reply raises SwitchResponseReceivedEvent, and running out of laps raises
        /// SwitchTimerLapsReached.
        /// </summary>
        public void SwitchTimer()
        {
            _switchBootTimer.SwitchResponseReceivedEvent += SwitchBootTimer_SwitchResponseReceivedEvent;
            _switchBootTimer.SwitchTimerLapsReached += SwitchBootTimer_SwitchTimerLapsReached;
            _switchBootTimer.StartSwitchTimer(100000, 100000, 4, () =>
            {
                _switchBootTimer.PingSwitch();
                return Task.CompletedTask;
            });
        }

        private void SwitchBootTimer_SwitchTimerLapsReached()
        {
            // The event can arrive off the UI thread, so all the work is marshalled to the
            // dispatcher.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                SwitchNotFoundUI();
                // Set after SwitchNotFoundUI has queued its SwitchUI call but before that call
                // runs, so the queued refresh takes the timer-expired branch.
                timerExpired = true;
                _isDownloadCompleted = false;
                _switchBootTimer.StopSwitchTimer();
                // Removing both handlers stops a later SwitchTimer or boot wait from adding a
                // second subscription.
                _switchBootTimer.SwitchResponseReceivedEvent -= SwitchBootTimer_SwitchResponseReceivedEvent;
                _switchBootTimer.SwitchTimerLapsReached -= SwitchBootTimer_SwitchTimerLapsReached;
            }));
        }

        private void SwitchBootTimer_SwitchResponseReceivedEvent(string switch_Ip)
        {
            // Clearing both flags lets SwitchUI pass its install early exit, and the Initial state
            // makes the next click download rather than install.
            SwitchInstallUtils.Rebooting = false;
            SwitchInstallUtils.Installing = false;
            _isDownloadCompleted = false;
            SwitchLoginUserControl.CurrentState = SwitchLoginUserControl.SwitchAuthorizationState.Initial;
            SwitchDownloadButton.Content = translation.UpdateControls.Download;
            _switchBootTimer.StopSwitchTimer();
            LoadingSwitchRing.Visibility = Visibility.Hidden;
            SwitchUI();

            if (NvrModel.SupportMacFiltering)
            {
                // With MAC filtering enabled, the login step on the switch page is started again
                // after the switch returns.
                SwitchPage.LoginButtonHandler();
            }

            _switchBootTimer.SwitchTimerLapsReached -= SwitchBootTimer_SwitchTimerLapsReached;
            _switchBootTimer.SwitchResponseReceivedEvent -= SwitchBootTimer_SwitchResponseReceivedEvent;
        }

        /// <summary>
        /// Used whenever no update can be offered; it also clears the completed-download flag. If a
        /// switch version is known, the open button is shown as the default. Otherwise both buttons
        /// are hidden and the loading ring moves to the bottom.
        /// </summary>
        private void DownloadButtonDisabledUI()
        {
            SwitchDownloadButton.IsEnabled = false;
            _isDownloadCompleted = false;
            SwitchDownloadButton.Visibility = Visibility.Collapsed;
            if (!String.IsNullOrEmpty(CurrentInstalledSwitchFW)) { OpenSwitchInterfaceButton.Visibility = Visibility.Visible; OpenSwitchInterfaceButton.IsDefault = true; }
            else { OpenSwitchInterfaceButton.Visibility = Visibility.Collapsed; SwitchDownloadButton.Visibility = Visibility.Hidden; LoadingSwitchRing.VerticalAlignment = VerticalAlignment.Bottom; }
        }

        public void SwitchDownloadProgressUI()
        {
            SwitchDownloadButton.Visibility = Visibility.Collapsed;
            SwitchDownloadProgressBar.Visibility = Visibility.Visible;
        }
        private void SwitchDownloadFailedUI()
        {
            // Cancels the download worker and deletes any partial file, so the next click starts a
            // clean download.
            Switchworker.CancelAsync();
            SwitchVersionAvailable.Text = translation.UpdateControls.DownloadFailed;
            LoadingSwitchRing.Visibility = Visibility.Hidden;
            SwitchDownloadButton.Visibility = Visibility.Visible;
            if (File.Exists(GetSwitchBin)) { File.Delete(GetSwitchBin); }
        }

        private void SwitchInstallationFailedUI()
        {
            SwitchVersionAvailable.Text = translation.UpdateControls.InstallationFailed;
            SwitchDownloadButton.Content = translation.UpdateControls.Download;
            RefreshButtonViewBox.Visibility = Visibility.Visible;
            LoadingSwitchRing.Visibility = Visibility.Collapsed;
            OpenSwitchInterfaceButton.Visibility = Visibility.Collapsed;
            SwitchDownloadButton.Visibility = Visibility.Collapsed;
            // Resetting to Initial makes the next click download again rather than retry the
            // install.
            SwitchLoginUserControl.CurrentState = SwitchLoginUserControl.SwitchAuthorizationState.Initial;
        }

        //Used to set the UI to the switch unavailable state
        public void SwitchNotFoundUI()
        {
            UIManager.MessageBox("Couldn't connect to the switch. Click Refresh to retry the connection.", "", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
            SwitchCurrentVersion.Text = translation.SwitchControl.SwitchUnavailable;
            // On the UI thread this queues the refresh at Background priority, so the visibility
            // changes below apply first, and the refresh may change them again afterwards.
            SwitchUI();
            LoadingSwitchRing.Visibility = Visibility.Collapsed;
            SwitchDownloadButton.Visibility = Visibility.Collapsed;
            OpenSwitchInterfaceButton.Visibility = Visibility.Collapsed;
            RefreshButtonViewBox.Visibility = Visibility.Visible;
        }

        private void StartedInstallationUI()
        {
            OpenSwitchInterfaceButton.Visibility = Visibility.Collapsed;
            SwitchDownloadProgressBar.Visibility = Visibility.Collapsed;
            LoadingSwitchRing.VerticalAlignment = VerticalAlignment.Center;
            LoadingSwitchRing.Visibility = Visibility.Visible;
            SwitchVersionAvailable.Text = translation.UpdateControls.Updating;
            SwitchDownloadButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hashes the whole file with SHA-256 and returns lowercase hex without separators.
        /// BitConverter produces "AB-CD-…", which becomes "abcd…", 64 characters in all.
        /// </summary>
        private static string GetChecksum(string firmwarePath)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                using (var stream = File.OpenRead(firmwarePath))
                {
                    return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLower();
                }
            }
        }

        private async Task<string> GetCurrentSwitchFWVersionAsync(string SwitchIP)
        {
            // Cleared first, so any failure leaves the shared version null.
            CurrentInstalledSwitchFW = null;
            try
            {
                // The URL is the shared prefix, the switch IP and a fixed API path.
                string url = DeterminedProtocol + SwitchIP + "/api/toolkit/informationabout/?format=json";
                using (var httpClient = new HttpClient(SwitchUtils.DetermineProtocol.HttpFlagHandler(SwitchUtils.DetermineProtocol.AllowSelfSigned)))
                {
                    string xmlResponse = await httpClient.GetStringAsync(url);
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    // The response text is deserialized as a JSON list; only the first element's
                    // version is used, and an empty list leaves the version null.
                    var switchResponse = js.Deserialize<System.Collections.Generic.List<SwitchApiData>>(xmlResponse);

                    if (switchResponse.Count > 0)
                    {
                        CurrentInstalledSwitchFW = switchResponse[0].version;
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
        /// First it probes the switch root with a five-second request, and opens it in the browser
        /// only on status 200 with a successful ping. Non-200 replies and request errors fall to
        /// the catch, which runs protocol detection again and retries once before showing a
        /// message.
        /// </summary>
        public async void OpenSwitchInterface()
        {
            // With several switch addresses there is no single target, so nothing is opened.
            if (await _switchDetection.RetrieveSwitchStatusAsync() == SwitchDetection.SwitchDetectionStatus.MultipleIPs) { return; }
            string SwitchUrl = DeterminedProtocol + LastKnownSwitchIP;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SwitchUrl);
                request.Timeout = 5000;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        if (NetworkUtils.CheckForConnectionWithPing(LastKnownSwitchIP))
                            NetworkUtils.OpenUrl(SwitchUrl);
                    }
                    else { throw new Exception(); }
                }
            }
            catch
            {
                // The result replaces the shared prefix, which every later URL then uses.
                DeterminedProtocol = await SwitchUtils.DetermineProtocol.DetermineProtocolAsync();
                try
                {
                    if (NetworkUtils.CheckForConnectionWithPing(LastKnownSwitchIP) && DeterminedProtocol != null) { NetworkUtils.OpenUrl(DeterminedProtocol + LastKnownSwitchIP); }
                    else { throw new Exception(); }
                }
                catch
                {
                    UIManager.MessageBox("The switch is unavailable. Wait a few minutes before restarting TELVONEX Recorder Toolbox.", "", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
                }
            }
            OpenSwitchCompleted();
        }

        private void SwitchReleseNotesLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the release-notes path with the shell. Any exception, including a null
                // published info, shows a message instead.
                System.Diagnostics.Process.Start(_latestPublishedSwitchInfo.ReleaseNotesPath);
            }
            catch
            {
                UIManager.MessageBox("Couldn’t open release notes. Try again later", "", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
            }
        }

        private string ModelStringModificator()
        {
            // Reads _latestPublishedSwitchInfo, which is set by the time a verified download calls
            // this.
            string ModifiedFirmwareReplace = _latestPublishedSwitchInfo.Version.Replace(".", "_");
            string ModifiedModelName = NvrModel.ModelName.Replace("TELVONEX ", "") + "_" + ModifiedFirmwareReplace;
            return ModifiedModelName;
        }

        public async void SwitchDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            var switchToken = SwitchTokenManager.SecureToken;
            // Downloaded or Error leads to the install, which needs a valid token or a successful
            // login popup; if the popup is declined, nothing starts. Every other state starts a
            // download.
            if (SwitchLoginUserControl.CurrentState == SwitchLoginUserControl.SwitchAuthorizationState.Downloaded || SwitchLoginUserControl.CurrentState == SwitchLoginUserControl.SwitchAuthorizationState.Error)
            {
                if (switchToken != null && await SwitchTokenManager.IsTokenValid(switchToken))
                {
                    switchInstallerWorker.RunWorkerAsync();
                }
                else if (await PopupService.ShowLoginPopupAsync())
                {
                    switchInstallerWorker.RunWorkerAsync();
                }
            }
            else
            {
                // Removing before adding keeps exactly one DoWork subscription across repeated
                // clicks and after RunWorkerCompleted has detached it.
                Switchworker.DoWork -= Switchworker_DoWork;
                Switchworker.DoWork += Switchworker_DoWork;
                Switchworker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// The first full refresh happens when the control is loaded.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e) { SwitchUI(); }

        private void OpenSwitchInterfaceButton_Click(object sender, RoutedEventArgs e)
        {
            // The ring stands in for the button while the probe runs, and OpenSwitchCompleted
            // restores it.
            OpenSwitchInterfaceButton.Visibility = Visibility.Hidden;
            LoadingSwitchRing.Visibility = Visibility.Visible;
            OpenSwitchInterface();
        }

        private void OpenSwitchCompleted()
        {
            LoadingSwitchRing.Visibility = Visibility.Hidden;
            OpenSwitchInterfaceButton.Visibility = Visibility.Visible;
        }

        private void RefreshSwitchUI_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the flag makes SwitchUI run full detection again instead of only showing
            // the published version.
            timerExpired = false;
            RefreshButtonViewBox.Visibility = Visibility.Collapsed;
            SwitchUI();
        }
    }
}
