/*
 * A settings panel that reports whether the system's hardware inventory was validated by an
 * external SCV command-line tool, and can rerun that tool. The outcome is read from the newest log
 * file the tool writes: each log is split into per-component key/value sets, and the result is
 * shown as a passed, mismatch-count or unable status with a matching icon. A passed result is
 * remembered in a registry flag, so later instances skip log parsing entirely. A rescan first
 * checks the executable's size, SHA-512 hash and signing certificate, then runs it elevated and
 * reloads the status from the new log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.Utils;

namespace Telvonex.NVR.Componets.Controls
{
    /// <summary>
    /// Interaction logic for SCVUserControl.xaml
    /// </summary>
    public partial class SCVUserControl : UserControl
    {
        /// <summary>
        /// Registry flag set to true only when a log reports a "Match". Nothing in this control
        /// resets it, so once set, the panel stays in the passed state.
        /// </summary>
        private const string MatchFoundRegistryKey = "HardwareInventoryMatch";
        private readonly Translations translation = App.Translation;
        /// <summary>
        /// The tool's install folder under Program Files; both the log folder and the executable
        /// are resolved from it.
        /// </summary>
        private static readonly string scvBasePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), 
            "Dell", "SCVTools");
        private static readonly string scvExePath = Path.Combine(scvBasePath, "scv.exe");

        public SCVUserControl()
        {
            // Must run first, because every step below touches named XAML elements.
            InitializeComponent();

            // A stored match short-circuits the log parse, so the log is read only while no match
            // has been recorded.
            bool match = RegistryUtils.GetRegistryValue(MatchFoundRegistryKey, false);
            if (!match)
            {
                LoadSystemInventoryStatus();
                // Read again because CheckSystemInventory may have just written the flag while
                // parsing the log.
                match = RegistryUtils.GetRegistryValue(MatchFoundRegistryKey, false);
            }

            if (match)
            {
                // Overrides any status LoadSystemInventoryStatus already set, leaving only the
                // green check visible.
                IconStatusCollapsed();
                ObjectStatusText(translation.ScvControl.ValidationPassed);
                GreenCheckIcon.Visibility = Visibility.Visible;
                ViewScvLogs.IsEnabled = true;
                RescanButton.Visibility = Visibility.Collapsed;
            }

            // Static labels are filled from the translation table regardless of the validation
            // outcome.
            ScvHeaderText.Text = translation.ScvControl.ScvHeader;
            HardwareIntegrityText.Text = translation.ScvControl.HardwareIntegrity;
            ScvToolTipText.Text = translation.ScvControl.ScvToolTip;
            RescanToolTipText.Text = translation.ScvControl.RescanToolTip;
            ViewScvLogsText.Text = translation.ScvControl.ViewDetailedLogs;
        }

        /// <summary>
        /// Loads the system inventory status by reading a log file and parsing its content.
        /// If an <see cref="IOException"/> occurs during file reading, it updates the UI to reflect the error state.
        /// </summary>
        private void LoadSystemInventoryStatus()
        {
            // GetLatestLogFile handles its own exceptions and returns null, so it sits outside the
            // try below.
            string folderPath = Path.Combine(scvBasePath, "scvapp", "logs");
            string logFilePath = GetLatestLogFile(folderPath);

            try
            {
                if (logFilePath != null)
                {
                    // The log is read in full, and each line is handled once in order.
                    var logContent = File.ReadAllLines(logFilePath);
                    var remainingComponents = new List<Dictionary<string, string>>();
                    var currentComponent = new Dictionary<string, string>();
                    foreach (var line in logContent)
                    {
                        // A "Checking Component" line closes the component collected so far. The
                        // empty check keeps lines before the first header, or two headers in a
                        // row, from adding empty entries.
                        if (line.Contains("Checking Component"))
                        {
                            if (currentComponent.Count > 0)
                            {
                                remainingComponents.Add(currentComponent);
                                currentComponent = new Dictionary<string, string>();
                            }
                        }
                        else if (!line.StartsWith("Overall") && line.Contains(":"))
                        {
                            // The key is the text before the first colon with quotes stripped, and
                            // the value is the next segment. For the line "Status": "Match", the
                            // key is Status and the value is Match. A repeated key in the same
                            // component keeps the last value.
                            var parts = line.Split(':');
                            var key = parts[0].Trim().Replace("\"", "");
                            var value = parts[1].Trim();
                            value = RemoveQuotes(value);
                            currentComponent[key] = value;
                        }
                    }

                    // The final component has no following header to close it, so it is added
                    // here.
                    if (currentComponent.Count > 0)
                    {
                        remainingComponents.Add(currentComponent);
                    }

                    CheckSystemInventory(remainingComponents);
                }
                else
                {
                    ObjectStatusText(translation.ScvControl.NoLogsFound);
                    DefaultIcon.Visibility = Visibility.Visible;
                    ViewScvLogs.IsEnabled = false;
                }
            }
            catch (IOException ex)
            {
                // Shows the unable state. Logs stay viewable only when a log path was found, since
                // the file exists even though it could not be read.
                ObjectStatusText(translation.ScvControl.ValidationUnable);
                IconStatusCollapsed();
                DefaultIcon.Visibility = Visibility.Visible;

                if (logFilePath == null)
                {
                    ViewScvLogs.IsEnabled = false;
                }
                else
                {
                    ViewScvLogs.IsEnabled = true;
                }

                UIManager.MessageBox("Unable to access the file " + ex.Message, "Error", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error, false, false);
            }
        }


        /// <summary>
        /// Collapses the status icons by setting their visibility to collapsed.
        /// </summary>
        private void IconStatusCollapsed()
        {
            // Resets all three status icons, so callers can then make exactly one of them visible.
            DefaultIcon.Visibility = Visibility.Collapsed;
            RedDismissIcon.Visibility = Visibility.Collapsed;
            GreenCheckIcon.Visibility = Visibility.Collapsed;
        }


        /// <summary>
        /// Checks the system inventory components and updates the UI accordingly.
        /// </summary>
        /// <param name="components">List of dictionaries containing component details.</param>
        private void CheckSystemInventory(List<Dictionary<string, string>> components)
        {
            // The first component whose "Validating System Inventory" value is "Match" decides the
            // result and ends the loop. Components whose value is "Mismatch" are skipped rather
            // than counted. Every other component adds the number of its values equal to
            // "Mismatch".
            bool matchFound = false;
            int mismatchCount = 0;

            foreach (var component in components)
            {
                if (component.ContainsKey("Validating System Inventory") && component["Validating System Inventory"] == "Match")
                {
                    // Persists the pass so the constructor and the rescan handler can read it
                    // without reparsing.
                    RegistryUtils.SetRegistryValue(MatchFoundRegistryKey, true);
                    matchFound = true;
                    break;
                }

                if (component.ContainsKey("Validating System Inventory") && component["Validating System Inventory"] == "Mismatch")
                {
                    continue;
                }

                // Example: the components {A: Mismatch, B: Mismatch} and {C: OK} give a mismatch
                // count of 2. With no "Match" component, the plural mismatch message with 2 is
                // then shown.
                mismatchCount += component.Count(kvp => kvp.Value == "Mismatch");
            }

            if (matchFound)
            {
                ObjectStatusText(translation.ScvControl.ValidationPassed);
                GreenCheckIcon.Visibility = Visibility.Visible;
                ViewScvLogs.IsEnabled = true;
                RescanButton.Visibility = Visibility.Collapsed;
            }
            else if (mismatchCount == 0)
            {
                // Reached when no component matched and nothing was counted, including when the
                // log has no components at all.
                ObjectStatusText(translation.ScvControl.ValidationUnable);
                IconStatusCollapsed();
                DefaultIcon.Visibility = Visibility.Visible;
                ViewScvLogs.IsEnabled = true;
            }
            else
            {
                // The count is placed between the localized prefix and a singular or plural suffix
                // chosen by the count.
                string mismatchObjects = mismatchCount == 1
                        ? translation.ScvControl.MismatchFound
                        : translation.ScvControl.MismatchesFound;
                ObjectStatusText($"{translation.ScvControl.MismatchDetected}{mismatchCount}{mismatchObjects}");
                RedDismissIcon.Visibility = Visibility.Visible;
                ViewScvLogs.IsEnabled = true;
            }
        }

        /// <summary>
        /// Updates the text of the ObjectsFoundText UI element.
        /// </summary>
        /// <param name="text">The text to display.</param>
        private void ObjectStatusText(string text)
        {
            ObjectsFoundText.Text = text;
        }

        /// <summary>
        /// Gets the path of the most recently modified log file in the specified folder.
        /// </summary>
        /// <param name="folderPath">The path of the folder containing log files.</param>
        /// <returns>The path of the latest log file, or null if no log files are found.</returns>
        private string GetLatestLogFile(string folderPath)
        {
            try
            {
                // A missing folder or a folder with no .log files yields null, which callers treat
                // as "no logs".
                if (!Directory.Exists(folderPath))
                {
                    return null;
                }

                var logFiles = Directory.GetFiles(folderPath, "*.log");

                if (logFiles.Length == 0)
                {
                    return null;
                }

                string latestLogFile = null;
                DateTime latestDate = DateTime.MinValue;

                foreach (var filePath in logFiles)
                {
                    // The date comes from the file name, not from file timestamps.
                    // Underscore-separated parts at indexes 2 to 7 are read as year, month, day,
                    // hour, minute and second.
                    string[] fileNameParts = Path.GetFileNameWithoutExtension(filePath).Split('_');

                    // Files whose names have fewer than eight parts, or whose parts do not parse
                    // in this exact invariant format, are ignored. If every file fails, the result
                    // is null.
                    if (fileNameParts.Length >= 8 && DateTime.TryParseExact(
                        $"{fileNameParts[2]}-{fileNameParts[3]}-{fileNameParts[4]} {fileNameParts[5]}:{fileNameParts[6]}:{fileNameParts[7]}",
                        "yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None,
                        out DateTime fileDate))
                    {
                        // Strictly greater, so on equal timestamps the first file in enumeration
                        // order wins.
                        if (fileDate > latestDate)
                        {
                            latestDate = fileDate;
                            latestLogFile = filePath;
                        }
                    }
                }

                return latestLogFile;
            }
            catch (Exception ex)
            {
                // Any exception here is shown to the user and turned into null.
                UIManager.MessageBox("An error occurred: " + ex.Message, "", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
                return null;
            }
        }


        /// <summary>
        /// Removes escaped double quotes and regular double quotes from the given string input.
        /// </summary>
        /// <param name="input">The input string from which quotes need to be removed.</param>
        /// <returns>The input string with all quotes removed.</returns>
        private string RemoveQuotes(string input)
        {
            // The escaped quote is first reduced to a plain quote, then all plain quotes are
            // removed. For example, \"abc\" becomes abc.
            return input.Replace("\\\"", "\"").Replace("\"", "");
        }

        /// <summary>
        /// Handles the Click event of the ViewScvLogs button.
        /// Opens the latest log file in the default text editor.
        /// </summary>
        private void ViewScvLogs_Click(object sender, RoutedEventArgs e)
        {
            // The latest log is looked up again at click time, so a log written by a rescan after
            // construction is the one opened.
            string folderPath = Path.Combine(scvBasePath, "scvapp", "logs");
            string logFilePath = GetLatestLogFile(folderPath);

            if (logFilePath != null)
            {
                try
                {
                    // The log path itself is passed to Process.Start. Any failure to launch it is
                    // reported below instead of propagating.
                    Process.Start(logFilePath);
                }
                catch (Exception ex)
                {
                    UIManager.MessageBox("Error opening log file: " + ex.Message, "Error", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error, false, false);
                }
            }
            else
            {
                UIManager.MessageBox("No log files found in the specified folder.", "Information", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Information, false, false);
            }
        }

        /// <summary>
        /// Handles the click event of the RescanButton. Validates the file, executes the scan process, 
        /// updates the UI during the operation, and refreshes the system inventory status.
        /// </summary>
        private async void RescanButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The finally block below still runs after these early returns, so the status is
                // reloaded from the log even when no scan happens.
                if (!File.Exists(scvExePath))
                {
                    UIManager.MessageBox($"The file {scvExePath} is missing. Please make sure the software is installed correctly.", "Error", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error, false, false);
                    return;
                }

                int expectedSizeInBytes = 11556568;
                string expectedSHA512Hash = "2DAF07C226694CB40847702485B818E1FA77E82305F5C502A6EECACFAA5FF7497D98D533F07008926EEE960AC3F4E5BF052057739FCBE4268DE4A0E9EE1F865E";

                // Validation runs before the process starts: exact size, then hash, then the
                // signature checks. Any failure stops the rescan.
                if (!ValidateDownloadedFile(scvExePath, expectedSizeInBytes, expectedSHA512Hash))
                {
                    UIManager.MessageBox($"The file {scvExePath} has wrong size or hash. Please make sure the software is installed correctly.", "Error", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error, false, false);
                    return;
                }

                // The wait for the external process runs on a background thread so the UI thread
                // stays free while the tool runs.
                await Task.Run(() =>
                {
                    Process process = new Process();
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.FileName = "cmd.exe";
                    // The command moves into the tool's folder first, so the tool runs with that
                    // folder as its working directory.
                    process.StartInfo.Arguments = $"/c cd \"{scvBasePath}\" && scv.exe validateSystemInventory";
                    // The "runas" verb requests elevation and needs UseShellExecute to be true. If
                    // the elevation prompt is declined, Process.Start throws Win32Exception, which
                    // is handled below as a cancellation.
                    process.StartInfo.Verb = "runas";

                    try
                    {
                        process.Start();
                        // UI elements belong to the dispatcher thread, so the "validating" state
                        // is applied through Dispatcher.Invoke from inside the task.
                        Dispatcher.Invoke(() =>
                        {
                            IconStatusCollapsed();
                            DefaultIcon.Visibility = Visibility.Visible;
                            ObjectStatusText(translation.ScvControl.ValidatingInventory);
                            RescanProgressRing.Visibility = Visibility.Visible;
                            RescanButton.Visibility = Visibility.Collapsed;
                            ViewScvLogs.IsEnabled = false;
                        });

                        process.WaitForExit();

                        // A nonzero exit raises IOException, which leaves the task through the
                        // await and reaches the IOException handler of the outer try.
                        if (process.ExitCode != 0)
                        {
                            throw new IOException($"The process was terminated unexpectedly: {scvExePath}");
                        }
                    }
                    catch (Win32Exception)
                    {
                        UIManager.MessageBox(translation.ScvControl.CanceledOperation ?? "", "", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Information, false, false);
                    }
                });
            }
            catch (IOException ex)
            {
                UIManager.MessageBox(ex.Message ?? "", "Error", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error, false, false);
            }
            catch (Exception ex)
            {
                UIManager.MessageBox("An error occurred: " + ex.Message, "Error", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error, false, false);
            }
            finally
            {
                // Always runs, whether the scan succeeded, failed, was cancelled or was never
                // started. The status is rebuilt from the newest log, and the rescan button is
                // shown again only while no match is recorded.
                IconStatusCollapsed();
                LoadSystemInventoryStatus();
                RescanProgressRing.Visibility = Visibility.Collapsed;
                
                bool match = RegistryUtils.GetRegistryValue(MatchFoundRegistryKey, false);
                RescanButton.Visibility = match ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Validates the downloaded file by checking its length and SHA512 hash.
        /// If the file is valid, checks if it is signed by a trusted certificate.
        /// </summary>
        /// <param name="filePath">Path to the file to validate.</param>
        /// <param name="expectedLength">Expected length of the file in bytes.</param>
        /// <param name="expectedSha512">Expected SHA512 hash of the file.</param>
        /// <returns>True if the file is valid, false otherwise.</returns>
        private bool ValidateDownloadedFile(string filePath, int? expectedLength, string expectedSha512)
        {
            // The length check is skipped when no positive length is supplied.
            if (expectedLength.HasValue && expectedLength.Value > 0)
            {
                FileInfo fileInfo = new FileInfo(filePath);
                if (fileInfo.Length != expectedLength.Value)
                {
                    return false;
                }
            }

            // The hash check is skipped when no hash is supplied. BitConverter produces
            // dash-separated uppercase hex, so the dashes are removed and the comparison ignores
            // case.
            if (!string.IsNullOrEmpty(expectedSha512))
            {
                using (var stream = File.OpenRead(filePath))
                using (var sha = SHA512.Create())
                {
                    var hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if (!hash.Equals(expectedSha512.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }

            // The signature check always runs as the last step, even when both earlier checks were
            // skipped.
            return IsFileSignedByTrustedCertificate(filePath);
        }

        /// <summary>
        /// Verifies if a given file is signed by a trusted certificate.
        /// Displays an error message if the file's digital certificate cannot be verified,
        /// if there's an error verifying the signature, or if an unexpected error occurs.
        /// </summary>
        /// <param name="filePath">The path of the file to verify.</param>
        /// <returns>True if the file is signed by a trusted certificate; otherwise, false.</returns>
        private bool IsFileSignedByTrustedCertificate(string filePath)
        {
            try
            {
                // CreateFromSignedFile throws CryptographicException when the file has no
                // Authenticode signature, which the catch below reports.
                using (X509Certificate cert = X509Certificate.CreateFromSignedFile(filePath))
                {
                    X509Certificate2 cert2 = new X509Certificate2(cert);
                    using (X509Chain chain = new X509Chain())
                    {
                        // The chain is checked for revocation online, excluding the root, with a
                        // one-minute limit on retrieving revocation data.
                        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                        chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);
                        chain.ChainPolicy.VerificationFlags =
                            X509VerificationFlags.AllowUnknownCertificateAuthority |
                            X509VerificationFlags.IgnoreWrongUsage |
                            X509VerificationFlags.IgnoreEndRevocationUnknown;

                        // The signer must also be an accepted publisher, and the file must still
                        // match its signature.
                        if (FileIntegrityChecker.acceptableThumbprints.Contains(cert2.Thumbprint)
                            && FileIntegrityChecker.acceptableSubjects.Contains(cert2.Subject)
                            && FileIntegrityChecker.IsAuthenticodeSignatureValid(filePath)
                            && chain.Build(cert2))
                        {
                            // The conditions short-circuit: the chain is built only after the
                            // thumbprint, the subject and the file's signature have all been
                            // accepted.
                            return true;
                        }
                        else
                        {
                            UIManager.MessageBox($"The {scvExePath} digital certificate cannot be verified. This may indicate the software is not from a trusted source.", "Error", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error, false, false);
                            return false;
                        }
                    }
                }
            }
            catch (CryptographicException)
            {
                UIManager.MessageBox($"There was an error verifying the digital signature of {scvExePath}. Please ensure you have the correct file and that it is from a trusted source.", "Error", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error, false, false);
            }
            catch (Exception)
            {
                UIManager.MessageBox($"An unexpected error occurred while verifying {scvExePath} digital signature. Please try again or contact support if the problem persists.", "Error", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error, false, false);
            }
            // Reached only after one of the catch blocks has shown its message, so every false
            // result from this method is accompanied by an error dialog.
            return false;
        }
    }
}
