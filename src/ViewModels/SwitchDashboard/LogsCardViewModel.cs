/*
 * Drives a dashboard card with one button that downloads the switch's log file and writes it into
 * the user's Documents folder. RefreshDataAsync only decides whether the card and the button are
 * enabled, using connection, login, address and an install-in-progress flag. The install-state
 * event recomputes the button when an install starts or ends. Pressing the button runs
 * ExportLogsAsync, which disables the button, tries to fetch the serial number, downloads the
 * logs, checks that the target path stays inside Documents, writes the file and reports the
 * outcome through message boxes.
 */
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.SwitchUtils;
using ZalroRia.SwitchUtils.ApiCommands;
using ZalroRia.Telemetry;
using ZalroRia.Utils;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace ZalroRia.ViewModels.SwitchDashboard
{
    public class LogsCardViewModel : BaseCardViewModel
    {
        private readonly ISwitchInstallState _installState;
        private readonly DataModels.Translations translation = AppInfo.Translation;

        private string _cardTitle = "";
        public string CardTitle
        {
            get => _cardTitle;
            set { _cardTitle = value; OnPropertyChanged(nameof(CardTitle)); }
        }

        private string _exportButtonText = "";
        public string ExportButtonText
        {
            get => _exportButtonText;
            set { _exportButtonText = value; OnPropertyChanged(nameof(ExportButtonText)); }
        }

        /// <summary>
        /// Unlike the other properties, this setter raises PropertyChanged only when the value
        /// actually changes, so repeated recomputes from refreshes and install events raise no
        /// extra notifications.
        /// </summary>
        private bool _isButtonEnabled;
        public bool IsButtonEnabled
        {
            get => _isButtonEnabled;
            set
            {
                if (_isButtonEnabled != value)
                {
                    _isButtonEnabled = value;
                    OnPropertyChanged(nameof(IsButtonEnabled));
                }
            }
        }

        public ICommand ExportLogsCommand { get; }

        public LogsCardViewModel(SwitchMonitor switchMonitor, ApiCommandExecutor executor, TokenManager tokenManager, ITelemetryService telemetryService, ISwitchInstallState installState)
            : base(switchMonitor, executor, tokenManager, telemetryService)
        {
            _installState = installState;
            // The handler recomputes the button from the install flag plus connection and login;
            // it does not check address or protocol as RefreshDataAsync does.
            _installState.IsInstallingChanged += OnInstallStateChanged;

            IsCardEnabled = false;
            IsButtonEnabled = false;
            CardTitle = translation?.SwitchDashBoard?.SystemLogs ?? "Switch Logs";
            ExportButtonText = translation?.SwitchDashBoard?.Export ?? "Export";
            // ExportLogsAsync catches Exception around its whole body, so failures end as a logged
            // warning and a message box rather than escaping this lambda.
            ExportLogsCommand = new RelayCommand(async () => await ExportLogsAsync());
        }

        private void OnInstallStateChanged(object? sender, EventArgs e)
        {
            IsButtonEnabled = !_installState.IsInstalling && SwitchMonitor.IsOnline && SwitchMonitor.IsAuthenticated;
        }

        /// <summary>
        /// Makes no call to the switch, so it completes synchronously. The card is enabled whenever
        /// address and protocol are known, and the button also waits until no install is running.
        /// </summary>
        public override Task RefreshDataAsync()
        {
            if (!SwitchMonitor.IsOnline || !SwitchMonitor.IsAuthenticated)
            {
                IsCardEnabled = false;
                IsButtonEnabled = false;
                return Task.CompletedTask;
            }

            var ip = SwitchMonitor.GetIpAddress();
            var protocol = SwitchMonitor.GetProtocol();
            if (string.IsNullOrWhiteSpace(ip) || protocol == null)
            {
                IsCardEnabled = false;
                IsButtonEnabled = false;
                return Task.CompletedTask;
            }

            IsCardEnabled = true;
            IsButtonEnabled = !_installState.IsInstalling;
            return Task.CompletedTask;
        }

        private async Task ExportLogsAsync()
        {
            // The button stays disabled for the whole export so that a second press cannot start a
            // parallel download; the finally block turns it back on.
            IsButtonEnabled = false;
            try
            {
                var token = TokenManager.GetTokenAsStringTransient();
                if (string.IsNullOrEmpty(token))
                {
                    UIManager.MessageBox("No valid token. Please log in first.");
                    return;
                }
                var ip = SwitchMonitor.GetIpAddress();
                var protocol = SwitchMonitor.GetProtocol();
                if (string.IsNullOrWhiteSpace(ip) || protocol == null)
                {
                    UIManager.MessageBox("Switch not available.");
                    return;
                }

                // Fetch serial number for more descriptive filename
                string? serialNumber = null;
                // A failed serial lookup is only logged; the export continues and falls back to
                // the file name the switch sends with the download.
                try
                {
                    var serialCommand = new GetSerialNumberCommand(ip, protocol, token);
                    var serialInfo = await Executor.ExecuteCommandAsync<SerialNumberInfo[]>(serialCommand).ConfigureAwait(false);
                    var firstSerial = serialInfo?.FirstOrDefault();
                    if (!string.IsNullOrEmpty(firstSerial?.SerialNumber))
                    {
                        serialNumber = firstSerial.SerialNumber;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn($"LogsCard: Failed to fetch serial number for filename. {GetDebugContext()} Error: {ex.Message}");
                }

                var logsCommand = new GetLogsCommand(ip, protocol, token);
                var result = await Executor.ExecuteCommandAsync<FileDownloadResult>(logsCommand, CancellationToken.None).ConfigureAwait(false);
                if (result == null || result.FileData == null)
                {
                    UIManager.MessageBox("Failed to download logs (null response).");
                    return;
                }

                // Build a filename that includes the serial number when available
                var dateStamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                // The stamp is local time to the second in year-month-day_hour-minute-second form.
                // With a serial the name is SwitchReport_<serial>_<stamp>.txt; without one it is
                // the switch-supplied name, and a null name makes Path.Combine throw into the
                // outer catch.
                var exportFileName = serialNumber != null
                    ? $"SwitchReport_{serialNumber}_{dateStamp}.txt"
                    : result.FileName;
                var documentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                var path = Path.Combine(documentsFolder, exportFileName);
                // Blocks names from the switch or the serial that are rooted or contain ".." and
                // would land outside Documents; Path.Combine returns a rooted second argument
                // unchanged.
                if (!IsInsideFolder(documentsFolder, path))
                {
                    Log.Warn($"LogsCard: Export file name does not resolve to a file in the documents folder. {GetDebugContext()}");
                    UIManager.MessageBox("Failed to export logs (invalid file name).");
                    return;
                }
                // Overwrites any existing file of the same name.
                File.WriteAllBytes(path, result.FileData);
                UIManager.MessageBox((translation?.SwitchDashBoard?.ExportPrompt ?? "Logs exported to: ") + path, null, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log.Warn($"LogsCard: Failed to export logs. {GetDebugContext()} Error: {ex.Message}");
                UIManager.MessageBox("An error occurred while exporting logs: " + ex.Message);
            }
            finally
            {
                // Restores the button to the card's current enabled state, which a refresh running
                // during the export may have changed.
                IsButtonEnabled = IsCardEnabled;
            }
        }

        /// <summary>
        /// Resolves both paths, adds a separator to the base and does a case-insensitive prefix
        /// test; the separator keeps D:\Docs2\x from matching the base D:\Docs. A name of ..\a.txt
        /// resolves to D:\a.txt and fails. An empty name resolves to the folder itself, which lacks
        /// the trailing separator and fails, and the length check rejects a path equal to the
        /// prefix.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            var fullPath = Path.GetFullPath(path);
            var prefix = Path.EndsInDirectorySeparator(fullBase) ? fullBase : fullBase + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && fullPath.Length > prefix.Length;
        }
    }
}
