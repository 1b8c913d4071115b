/*
 * Shows whether ACS is installed, by reading its registry entries, and compares that version with
 * the latest one fetched from AcsVersionApiService. It then displays a start, update, download or
 * offline state. Clicking download or update calls DownloadAcsInstaller, which saves the installer
 * into the user's Downloads folder with an asynchronous WebClient. The completion handler starts a
 * BackgroundWorker that checks the file's signer certificate, Authenticode signature and chain,
 * then runs the installer and waits for it to exit. The isDownloading and isInstalling flags make
 * RefreshDataAsync return early while either step is under way. Otherwise RefreshDataAsync
 * re-fetches the version info and rebuilds the UI through the dispatcher in AcsDownloadUI.
 */
using ZalroRia;
using ZalroRia.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Collections.Concurrent;

namespace Telvonex.NVR.Componets
{
    public partial class AcsUserControl : UserControl
    {
        /// <summary>
        /// Source of every label and message text shown by this control, taken from App once when
        /// the control is built.
        /// </summary>
        private readonly Rootobject translation = App.Translation;
        private readonly AcsVersionApiService acsApiService;
        /// <summary>
        /// Stays null until a fetch succeeds. Offline refreshes do not reassign it, so it keeps the
        /// last fetched value. DownloadAcsInstaller may rewrite its InstallerPath in place.
        /// </summary>
        private AcsVersionInfo latestPublishedAcsInfo;
        /// <summary>
        /// Runs signature verification and the installer off the UI thread. Its IsBusy state keeps
        /// a second run from starting while one is active.
        /// </summary>
        private readonly BackgroundWorker acsWorker = new BackgroundWorker();
        /// <summary>
        /// Holds one client per download. It is replaced at the next download and disposed and
        /// nulled when a download completes.
        /// </summary>
        private WebClient acsWebClient;
        /// <summary>
        /// Built by appending to the profile folder, so downloads always go to the Downloads folder
        /// under the user profile.
        /// </summary>
        private readonly string downloadFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Downloads";
        /// <summary>
        /// Both registry paths are opened through Registry.LocalMachine in the process's default
        /// registry view, whatever the local variable names used with them say.
        /// </summary>
        private readonly string exeRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\\{2C76687B-BE8D-4a67-9558-9D34729FB7B9}_is1";
        private readonly string msiRegistryPath = @"SOFTWARE\Telvonex Communications\TELVONEX Camera Station";
        /// <summary>
        /// Set by DownloadAcsInstaller before the download starts. The worker and
        /// StartAcsInstallation read it afterwards.
        /// </summary>
        private string downloadedAcsInstallerFile;
        /// <summary>
        /// True from the start of a download until its completion handler runs. RefreshDataAsync
        /// does nothing while it is set.
        /// </summary>
        private bool isDownloading = false;
        /// <summary>
        /// True from when the worker is started until RunWorkerCompleted. This covers verification
        /// and the whole installer run.
        /// </summary>
        private bool isInstalling = false;
        /// <summary>
        /// Debounce flag for NetworkAvailabilityChanged, cleared two seconds after it is set.
        /// </summary>
        private bool isAcsUINetworkActivityOngoing;

        /// <summary>
        /// WinVerifyTrust returns zero only when the file's signature verifies under the given
        /// action.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

        /// <summary>
        /// Builds WINTRUST_FILE_INFO and WINTRUST_DATA by hand in unmanaged memory, using offsets
        /// scaled by pointer size. On 64-bit p is 8: the file info block is 32 bytes and the trust
        /// data block is 88. In the trust data block, the UI choice sits at 24, revocation at 28,
        /// union choice at 32 and the file-info pointer at 40, after the padding that aligns
        /// pointers.
        /// </summary>
        private static bool IsAuthenticodeSignatureValid(string filePath)
        {
            int p = IntPtr.Size;
            int trustDataSize = 10 * p + 8;
            // The unmanaged path string must stay allocated until WinVerifyTrust returns, because
            // fileInfo points to it. It is freed only in the finally block.
            IntPtr path = Marshal.StringToHGlobalUni(filePath);
            IntPtr fileInfo = Marshal.AllocHGlobal(4 * p);
            IntPtr trustData = Marshal.AllocHGlobal(trustDataSize);
            try
            {
                // WINTRUST_FILE_INFO
                Marshal.WriteInt32(fileInfo, 0, 4 * p);
                // The second field is the file path pointer. The hFile handle and known-subject
                // fields are left zero, so the API opens the file by path itself.
                Marshal.WriteIntPtr(fileInfo, p, path);
                Marshal.WriteIntPtr(fileInfo, 2 * p, IntPtr.Zero);
                Marshal.WriteIntPtr(fileInfo, 3 * p, IntPtr.Zero);
                // WINTRUST_DATA
                for (int i = 0; i < trustDataSize; i++)
                {
                    // Zeroing every byte leaves all unset fields at zero. This includes the policy
                    // callback, the state action and the provider flags. Because the state action
                    // is zero, no state handle is kept that would later need closing.
                    Marshal.WriteByte(trustData, i, 0);
                }
                // cbStruct tells the API how large a structure it has been given.
                Marshal.WriteInt32(trustData, 0, trustDataSize);
                Marshal.WriteInt32(trustData, 3 * p, 2); // WTD_UI_NONE
                Marshal.WriteInt32(trustData, 3 * p + 4, 1); // WTD_REVOKE_WHOLECHAIN
                Marshal.WriteInt32(trustData, 3 * p + 8, 1); // WTD_CHOICE_FILE
                // The union member points to the file info block, matching the WTD_CHOICE_FILE
                // union choice written above.
                Marshal.WriteIntPtr(trustData, 4 * p + 8, fileInfo);
                // WINTRUST_ACTION_GENERIC_VERIFY_V2
                return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), trustData) == 0;
            }
            finally
            {
                // Frees all three blocks whether WinVerifyTrust returns or throws.
                Marshal.FreeHGlobal(trustData);
                Marshal.FreeHGlobal(fileInfo);
                Marshal.FreeHGlobal(path);
            }
        }

        public AcsUserControl()
        {
            InitializeComponent();
            acsApiService = new AcsVersionApiService();
            // Subscribes to a static event, so the event keeps a reference to this control.
            NetworkUtils.OnInternetAvailabilityChanged += NetworkAvailabilityChanged;
            acsWorker.DoWork += AcsWorker_DoWork;
            acsWorker.RunWorkerCompleted += AcsWorker_RunWorkerCompleted;
            acsHeader.Text = translation.acs.start.titel;
            updateAcsButton.Content = translation.acs.download.downloadText;
            startAnywayButton.Content = translation.acs.start.startAnyway;
            acsReleaseNoteText.Text = translation.acs.start.releaseNotes;
            StartAcsButton.Content = translation.acs.start.header;
            acsVersionLabel.Text = translation.acs.update.version;
            acsNoInternet.Text = translation._switch.noInternet;
            DownloadAcsButton.Content = translation.acs.download.downloadBtnText;
            // Runs the first refresh on the thread pool so the network fetch does not block
            // construction. AcsDownloadUI moves the UI work back onto the dispatcher.
            Task.Run(() => RefreshDataAsync());
        }

        public async Task RefreshDataAsync()
        {
            // Leaves the UI alone during a download or install, so the progress bar and status
            // text are not replaced by the normal state.
            if(isDownloading || isInstalling)
            {
                return;
            }
            // Only fetches when online. Offline, the previous latestPublishedAcsInfo is used with
            // the current connectivity.
            if (NetworkUtils.IsInternetAvailable)
            {
                latestPublishedAcsInfo = await acsApiService.GetLatestPublishedVersionInfoAsync();
            }
            // The UI is rebuilt even when the fetch is skipped, so connectivity changes show up
            // immediately.
            AcsDownloadUI();
        }

        public void AcsDownloadUI()
        {
            // Invoke is needed because callers run on thread-pool threads. Four states result:
            // installed with data, installed without data, not installed with data, and not
            // installed without data.
            Dispatcher.Invoke(() =>
            {
                bool isAcsInstalled = IsACSInstalled();
                bool connected = NetworkUtils.IsInternetAvailable;

                if (isAcsInstalled)
                {
                    string installedVersion = GetInstalledVersion();
                    acsVersionLabel.Text = translation.acs.update.version + installedVersion;

                    // Online but with null info means the version service gave no answer. That
                    // case falls to the else branch and shows the service-unavailable text.
                    if (connected && latestPublishedAcsInfo != null)
                    {
                        OnlineUIState(true);
                        acsNoInternet.Visibility = Visibility.Collapsed;
                        acsNewVersionLabel.Inlines.Clear();
                        acsNewVersionLabel.Inlines.Add(new Run(translation.acs.update.newVersion));
                        acsNewVersionLabel.Inlines.Add(new Run(latestPublishedAcsInfo.VersionNumber));

                        Version latestVersion;
                        Version currentVersion;
                        // Numeric comparison is used when both strings parse as Version. For
                        // example, 2.10.1 is newer than 2.9.0, whereas a string comparison would
                        // rank 2.10.1 lower because 1 sorts before 9. Equal versions count as up
                        // to date. A culture-aware string comparison is the fallback when either
                        // string fails to parse.
                        bool isNewerVersion = Version.TryParse(latestPublishedAcsInfo.VersionNumber, out latestVersion) && Version.TryParse(installedVersion, out currentVersion)
                            ? latestVersion > currentVersion
                            : String.Compare(latestPublishedAcsInfo.VersionNumber, installedVersion) > 0;
                        if (isNewerVersion)
                        {
                            acsNewVersionLabel.Visibility = Visibility.Visible;
                            AcsUpToDateText.Visibility = Visibility.Collapsed;
                            updateAcsButton.Visibility = Visibility.Visible;
                            DownloadAcsButton.Visibility = Visibility.Collapsed;
                            startAnywayButton.Visibility = Visibility.Visible;
                            StartAcsButton.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            acsNewVersionLabel.Visibility = Visibility.Collapsed;
                            AcsUpToDateText.Text = translation.acs.start.versionLatest;
                            AcsUpToDateText.Visibility = Visibility.Visible;
                            updateAcsButton.Visibility = Visibility.Collapsed;
                            DownloadAcsButton.Visibility = Visibility.Collapsed;
                            startAnywayButton.Visibility = Visibility.Collapsed;
                            StartAcsButton.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        OnlineUIState(false);
                        acsNewVersionLabel.Visibility = Visibility.Collapsed;
                        AcsUpToDateText.Visibility = Visibility.Collapsed;
                        updateAcsButton.Visibility = Visibility.Collapsed;
                        DownloadAcsButton.Visibility = Visibility.Collapsed;
                        startAnywayButton.Visibility = Visibility.Collapsed;
                        StartAcsButton.Visibility = Visibility.Visible;
                        // The service-unavailable text is set first and then replaced when
                        // offline, so no-internet takes precedence.
                        acsNoInternet.Text = translation._switch.serviceUnavailable;
                        if (!connected)
                        {
                            acsNoInternet.Text = translation._switch.noInternet;
                        }
                        acsNoInternet.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    acsVersionLabel.Text = translation.acs.start.noApp;
                    startAnywayButton.Visibility = Visibility.Collapsed;
                    StartAcsButton.Visibility = Visibility.Collapsed;
                    updateAcsButton.Visibility = Visibility.Collapsed;
                    AcsUpToDateText.Visibility = Visibility.Collapsed;
                    if (connected && latestPublishedAcsInfo != null)
                    {
                        acsNewVersionLabel.Inlines.Clear();
                        acsNewVersionLabel.Inlines.Add(new Run(translation.acs.update.newVersion));
                        acsNewVersionLabel.Inlines.Add(new Run(latestPublishedAcsInfo.VersionNumber));

                        acsNewVersionLabel.Visibility = Visibility.Visible;
                        acsNoInternet.Visibility = Visibility.Collapsed;
                        DownloadAcsButton.Visibility = Visibility.Visible;
                        DownloadAcsButton.IsEnabled = true;
                        OnlineUIState(true);
                    }
                    else
                    {
                        // Without version data the download button stays visible but disabled,
                        // since there is no installer path to fetch.
                        acsNewVersionLabel.Visibility = Visibility.Collapsed;
                        DownloadAcsButton.Visibility = Visibility.Visible;
                        DownloadAcsButton.IsEnabled = false;
                        OnlineUIState(false);
                        acsNoInternet.Text = translation._switch.serviceUnavailable;
                        if (!connected)
                        {
                            acsNoInternet.Text = translation._switch.noInternet;
                        }
                        acsNoInternet.Visibility = Visibility.Visible;
                    }
                }
            });
        }

        /// <summary>
        /// Returns false only when a stored install type contains "client". Not installed, no type
        /// value, or a SecurityException or IOException while reading the registry all count as a
        /// full install.
        /// </summary>
        public bool IsFullInstall()
        {
            if (!IsACSInstalled())
            {
                //if no installation, then it is a full install
                return true;
            }
            try
            {
                string installTypeSubKey =
                    "Inno Setup: Setup Type"; //path for the installer type for the current version
                string innoSetupTypeSubKey = "InstallType"; //path for the installer type for the older installers
                // Check first if the installer is the current manufacturer or an older version.
                using (RegistryKey localMachine64View = Registry.LocalMachine.OpenSubKey(msiRegistryPath))
                {
                    // The msi key's InstallType value is checked before the exe key's setup-type
                    // value. The first one found decides the result.
                    object innoSetupTypeRegSubKey = GetRegistryKeyValue(localMachine64View, innoSetupTypeSubKey);
                    //if key reading didn't fail - it's an old install (EXE/MSI). We parse it and determine if it's a client.
                    if (innoSetupTypeRegSubKey != null)
                    {
                        return !InstallTypeIndicatesClient(innoSetupTypeRegSubKey.ToString());
                    }
                }

                using (RegistryKey localMachine32View =
                           Registry.LocalMachine.OpenSubKey(exeRegistryPath))
                {
                    object installTypeRegSubKey = GetRegistryKeyValue(localMachine32View, installTypeSubKey);
                    if (installTypeRegSubKey != null)
                    {
                        return !InstallTypeIndicatesClient(installTypeRegSubKey.ToString());
                    }
                }
            }
            catch (System.Security.SecurityException ex)
            {
                Console.WriteLine("Security error while trying to access the registry: " + ex.Message);
            }
            catch (System.IO.IOException ex)
            {
                Console.WriteLine("I/O error while trying to access the registry: " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Returns null both when the key could not be opened and when the named value is absent.
        /// Callers treat the two cases alike.
        /// </summary>
        private object GetRegistryKeyValue(RegistryKey regKey, string valueName)
        {
            if (regKey == null)
            {
                return null;
            }
            return regKey.GetValue(valueName);
        }

        private bool InstallTypeIndicatesClient(string installTypeValue)
        {
            // Case-insensitive substring match, so values such as "Client" or "ClientOnly" both
            // count as a client install.
            return installTypeValue.IndexOf("client", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private string ChangeInstallerNameBasedOnType()
        {
            // The client file name is used only for an msi installer on a client install. An exe
            // always gets the full-setup name. GetInstallerExtension can show its own message box
            // here when data is missing.
            if (!IsFullInstall() && GetInstallerExtension() == ".msi")
            {
                return "TELVONEXCameraStationClientSetup";
            }

            return "TELVONEXCameraStationSetup";
        }

        /// <summary>
        /// Shows a message box and returns null when the info or its path is missing. Callers
        /// invoke it several times per download and install, so it reads whatever InstallerPath
        /// holds at that moment.
        /// </summary>
        private string GetInstallerExtension()
        {
            if (latestPublishedAcsInfo == null)
            {
                UIManager.MessageBox(
                    "Latest published ACS information is not available.",
                    "",
                    MessageBoxButton.OK);
                return null;
            }
            if (latestPublishedAcsInfo.InstallerPath == null)
            {
                UIManager.MessageBox(
                    "Installer path is not available.",
                    "",
                    MessageBoxButton.OK);
                return null;
            }
            return Path.GetExtension(latestPublishedAcsInfo.InstallerPath);
        }

        private void DownloadAcsInstaller()
        {
            // DownloadAcsInstaller runs on the UI thread from a button click. That is why it can
            // set control visibility directly.
            if (latestPublishedAcsInfo == null)
            {
                UIManager.MessageBox(
                    translation._switch.serviceUnavailable + "\n" + translation.acs.downloadFailed.title,
                    "Error",
                    MessageBoxButton.OK);
                return;
            }

            string updatedInstaller = ChangeInstallerNameBasedOnType();
            string installerExtension = GetInstallerExtension();
            if (installerExtension == null)
            {
                return;
            }
            // The file name is the base name from ChangeInstallerNameBasedOnType plus the
            // extension of the published installer path, placed directly in the Downloads folder.
            downloadedAcsInstallerFile = downloadFolderPath + @"\" + updatedInstaller + installerExtension;

            if (File.Exists(downloadedAcsInstallerFile))
            {
                // Removes an earlier copy so the file checked by the worker comes only from this
                // download.
                File.Delete(downloadedAcsInstallerFile);
            }

            downloadProgressBar.Visibility = Visibility.Visible;
            AcsUpToDateText.Visibility = Visibility.Visible;
            AcsUpToDateText.Text = translation.acs.download.header;
            acsNewVersionLabel.Visibility = Visibility.Collapsed;
            startAnywayButton.Visibility = Visibility.Collapsed;
            updateAcsButton.Visibility = Visibility.Collapsed;
            DownloadAcsButton.Visibility = Visibility.Collapsed;
            // Detaches the completion handler before disposing, so a previous client cannot
            // complete into this control's state.
            if (acsWebClient != null)
            {
                acsWebClient.DownloadFileCompleted -= AcsWebClient_DownloadFileCompleted;
                acsWebClient.Dispose();
            }

            acsWebClient = new WebClient();
            // Set before the download starts, so refreshes triggered meanwhile return early and
            // keep the progress UI.
            isDownloading = true;
            if (!IsFullInstall() && GetInstallerExtension() == ".msi")
            {
                // Rewrites the shared info object in place, and Replace is case-sensitive. The
                // extension is unchanged, so later GetInstallerExtension calls still return .msi.
                // The next online refresh replaces the object.
                latestPublishedAcsInfo.InstallerPath =
                    latestPublishedAcsInfo.InstallerPath.Replace("StationSetup", "StationClientSetup");
            }

            acsWebClient.DownloadFileAsync(new Uri(latestPublishedAcsInfo.InstallerPath), downloadedAcsInstallerFile);
            acsWebClient.DownloadProgressChanged += AcsWebClient_DownloadProgressChanged;
            acsWebClient.DownloadFileCompleted += AcsWebClient_DownloadFileCompleted;
        }

        /// <summary>
        /// Runs on the worker thread. WaitForExit blocks until the installer ends, so isInstalling
        /// stays true for the whole install.
        /// </summary>
        private void StartAcsInstallation()
        {
            try
            {
                Process processControl = new Process();
                processControl.StartInfo.UseShellExecute = true;
                processControl.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                if (GetInstallerExtension() == ".exe")
                {
                    processControl.StartInfo.FileName = "\"" + downloadedAcsInstallerFile + "\"";
                    processControl.StartInfo.Arguments = "/VERYSILENT /NOCANCEL";
                }
                else if (GetInstallerExtension() == ".msi")
                {
                    // The msi goes through cmd and msiexec with the runas verb, which needs
                    // UseShellExecute set to true to request elevation.
                    processControl.StartInfo.FileName = "cmd.exe";
                    processControl.StartInfo.Arguments = "/c msiexec /i \"" + downloadedAcsInstallerFile + "\" /q";
                    processControl.StartInfo.Verb = "runas";
                }
                else
                {
                    UIManager.MessageBox(
                        "The installer file is not a recognized format.",
                        "Error",
                        MessageBoxButton.OK);
                    
                    return;
                }

                // Any failure here, including declined elevation, lands in the general catch and
                // is reported in a message box rather than rethrown.
                processControl.Start();
                processControl.WaitForExit();
                Console.WriteLine("Application installed successfully!");
            }
            catch (FileNotFoundException ex)
            {
                UIManager.MessageBox(
                    "An error occurred: the installer file was not found: " + ex.Message,
                    "Error",
                    MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                UIManager.MessageBox(
                    "An error occurred: " + ex.Message,
                    "Error",
                    MessageBoxButton.OK);
            }
        }

        private void AcsWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The file is present only after a successful download into
            // downloadedAcsInstallerFile.
            if (File.Exists(downloadedAcsInstallerFile))
            {
                X509Certificate2 certificate;
                try
                {
                    // Throws when the file carries no signature. The catch deletes the file so it
                    // cannot be launched later, and reports through the application dispatcher
                    // because this runs on the worker thread.
                    certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(downloadedAcsInstallerFile));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("No digital signature found: " + ex.Message);
                    if (File.Exists(downloadedAcsInstallerFile))
                    {
                        File.Delete(downloadedAcsInstallerFile);
                    }
                    Application.Current.Dispatcher.Invoke(() => { AcsUpToDateText.Text = "No digital signature found"; });
                    return;
                }

                // Revocation is checked online for every certificate but the root, with one minute
                // allowed for each URL retrieval and no verification checks relaxed.
                X509Chain chainCert = new X509Chain()
                {
                    ChainPolicy =
                    {
                        RevocationFlag = X509RevocationFlag.ExcludeRoot,
                        RevocationMode = X509RevocationMode.Online,
                        UrlRetrievalTimeout = new TimeSpan(0, 1, 0),
                        VerificationFlags = X509VerificationFlags.NoFlag
                    }
                };
                // CreateFromSignedFile only extracts the signer certificate and does not check
                // that the file still matches its signature; WinVerifyTrust does that check. The
                // && skips the online chain build when the Authenticode check already failed. The
                // signer must be one of the publishers FileIntegrityChecker accepts.
                bool isChainValid = FileIntegrityChecker.acceptableThumbprints.Contains(certificate.Thumbprint)
                    && FileIntegrityChecker.acceptableSubjects.Contains(certificate.Subject)
                    && IsAuthenticodeSignatureValid(downloadedAcsInstallerFile) && chainCert.Build(certificate);

                // Only a file that passes the thumbprint, subject, Authenticode and chain checks
                // is installed. The details logged come from the signer certificate.
                if (isChainValid)
                {
                    Console.WriteLine("Publisher Information : " + certificate.SubjectName.Name);
                    Console.WriteLine("Valid From: " + certificate.GetEffectiveDateString());
                    Console.WriteLine("Valid To: " + certificate.GetExpirationDateString());
                    Console.WriteLine("Issued By: " + certificate.Issuer);
                    StartAcsInstallation();
                }
                else
                {
                    // Any failed check deletes the file and shows the same status text, whichever
                    // check failed.
                    if (File.Exists(downloadedAcsInstallerFile))
                    {
                        File.Delete(downloadedAcsInstallerFile);
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AcsUpToDateText.Text = "Installation failed: Certificate is self-signed.";
                    });
                }
            }
            else
            {
                // Nothing is deleted or shown here. RunWorkerCompleted still runs and restores the
                // normal UI.
                Console.WriteLine("ACS installer file not found in download location");
            }
        }
        
        private void OnlineUIState(bool isEnabled)
        {
            // Only the release-notes link depends on online state. Buttons are set separately in
            // AcsDownloadUI.
            AcsReleaseNotesLink.IsEnabled = isEnabled;
        }

        private bool IsACSInstalled()
        {
            // ACS counts as installed exactly when a DisplayVersion value exists under either
            // registry key.
            return GetInstalledVersion() != null;
        }

        /// <summary>
        /// The exe key is read first, then the msi key. When both hold a DisplayVersion, the exe
        /// value is returned.
        /// </summary>
        private string GetInstalledVersion()
        {
            string versionSubKey = "DisplayVersion"; //key name for the .exe version registry entry
            // Check first if the installer is the current manufacturer or an older version.
            using (RegistryKey localMachine32View = Registry.LocalMachine.OpenSubKey(exeRegistryPath))
            {
                object displayVersionValue = GetRegistryKeyValue(localMachine32View, versionSubKey);
                if (displayVersionValue != null)
                {
                    return displayVersionValue.ToString();
                }
            }

            using (RegistryKey localMachine64View = Registry.LocalMachine.OpenSubKey(msiRegistryPath))
            {
                object displayVersionValue = GetRegistryKeyValue(localMachine64View, versionSubKey);
                if (displayVersionValue != null)
                {
                    return displayVersionValue.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Raised on the thread that called RunWorkerAsync, the UI thread here. It runs after both
        /// a successful install and a rejected file.
        /// </summary>
        private void AcsWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            loadingAcsRing.Visibility = Visibility.Collapsed;
            // Cleared before the refresh is queued so that RefreshDataAsync does not return early.
            isInstalling = false;
            Task.Run(() => RefreshDataAsync());
        }

        private void AcsWebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Cleared first so the refresh at the end can proceed. When the worker starts,
            // isInstalling is set instead, and that refresh returns early until the worker
            // completes.
            isDownloading = false;
            downloadProgressBar.Visibility = Visibility.Collapsed;

            if (e.Error == null)
            {
                if (!acsWorker.IsBusy)
                {
                    acsWorker.RunWorkerAsync();
                    AcsUpToDateText.Text = translation.acs.download.installingAcs;
                    isInstalling = true;
                    loadingAcsRing.Visibility = Visibility.Visible;
                }
                else
                {
                    Console.WriteLine("The background worker is already running!");
                }
            }
            else if (e.Cancelled)
            {
                // NetworkAvailabilityChanged cancels the download when connectivity drops, so
                // cancellation is reported as loss of internet.
                UIManager.MessageBox(
                    translation._switch.noInternet + Environment.NewLine + translation.acs.downloadFailed.title,
                    "Error",
                    MessageBoxButton.OK);
            }
            else
            {
                UIManager.MessageBox(
                    translation.acs.downloadFailed.title,
                    "Error",
                    MessageBoxButton.OK);
            }
            // The refresh is queued before the client is disposed. RefreshDataAsync does not use
            // the client.
            _ = Task.Run(() => RefreshDataAsync());
            if (acsWebClient != null)
            {
                acsWebClient.DownloadFileCompleted -= AcsWebClient_DownloadFileCompleted;
                acsWebClient.Dispose();
                // Nulling the field stops NetworkAvailabilityChanged from calling CancelAsync on a
                // finished client.
                acsWebClient = null;
            }
        }

        private void AcsWebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage is 0 to 100, matching the progress bar's range as used here.
            downloadProgressBar.Value = e.ProgressPercentage;
        }

        private void AcsReleaseNotesLink_Click(object sender, RoutedEventArgs e)
        {
            if (latestPublishedAcsInfo == null)
            {
                UIManager.MessageBox(
                    "Latest published ACS information is not available.",
                    "Error",
                    MessageBoxButton.OK);
                return;
            }
            if (latestPublishedAcsInfo.ReleaseNotesPath == null)
            {
                UIManager.MessageBox(
                    "Release notes path is not available.",
                    "Error",
                    MessageBoxButton.OK);
                return;
            }
            // The release-notes path from the version service is passed straight to Process.Start.
            Process.Start(latestPublishedAcsInfo.ReleaseNotesPath);
        }

        private void UpdateAcsButton_Click(object sender, RoutedEventArgs e)
        {
            DownloadAcsInstaller();
        }

        private void StartAnywayButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The DisplayIcon value serves as the program path to launch, read from the exe
                // key first and then the msi key.
                RegistryKey localMachine32View = Registry.LocalMachine.OpenSubKey(exeRegistryPath);
                RegistryKey localMachine64View = Registry.LocalMachine.OpenSubKey(msiRegistryPath);
                string installedVersion = (GetRegistryKeyValue(localMachine32View, "DisplayIcon") ??
                                           GetRegistryKeyValue(localMachine64View, "DisplayIcon"))?.ToString();
                if (installedVersion == null)
                {
                    // Thrown only to reach the shared catch, which shows the message in the same
                    // error box as any launch failure.
                    throw new Exception("No ACS version found");
                }

                Process.Start(installedVersion);
            }
            catch (Exception ex)
            {
                UIManager.MessageBox(
                    ex.Message,
                    "Error",
                    MessageBoxButton.OK);
            }
        }

        private void NetworkAvailabilityChanged(bool isInternetAvailable)
        {
            // The first change in any two-second window is acted on. For events at 0 s, 0.5 s and
            // 1.5 s, only the one at 0 s runs, and a change at 2.1 s runs again.
            if (!isAcsUINetworkActivityOngoing)
            {
                if (!isInternetAvailable && acsWebClient != null && acsWebClient.IsBusy)
                {
                    // Losing the connection cancels an active download. The completion handler
                    // then reports it and resets the UI.
                    acsWebClient.CancelAsync();
                }
                // The refresh is queued on the thread pool, so the event thread does not wait for
                // the network fetch.
                Dispatcher.Invoke(() => { _ = Task.Run(() => RefreshDataAsync()); });

                isAcsUINetworkActivityOngoing = true;
                // The reset runs on a thread-pool continuation, so the flag can clear while the
                // queued refresh is still running.
                Task.Delay(TimeSpan.FromSeconds(2)) // Debounce period
                    .ContinueWith(_ => { isAcsUINetworkActivityOngoing = false; });
            }
        }
    }
}
