/*
 * Runs one status check for a system backup. It first confirms that the process named by
 * _processName is running. If it is not, polling stops and the UI shows a service-not-running
 * message. Otherwise it asks the backup service for the status. Completed stops the timer, runs
 * the completion callback, picks the final progress state from the persisted overall result string
 * and sends telemetry with the archive size. The four failure statuses and cancellation stop the
 * timer, show a failure message, reset all persisted settings and send telemetry. Waiting only
 * refreshes the message and leaves the timer running. All UI work goes through the injected
 * delegates.
 */
using ZalroRia.AcsBackupTool.Models;
using ZalroRia.DataModels;
using ZalroRia.Telemetry;
using ZalroRia.Utils;
using System;
using System.Threading.Tasks;

namespace ZalroRia.AcsBackupTool.Services
{
    public class BackupStatusProcessor
    {
        private readonly IBackupService _backupService;
        private readonly IBackupSettingsManager _settingsManager;
        private readonly ITelemetryService _telemetryService;
        private readonly IBackupTimerService _backupStatusTimerService;
        private readonly string _processName;
        /// <summary>
        /// The UI callback receives the message, two flags and the status to show. The calls below
        /// pass (false, true) when the service is not running, (true, true) on failure and (false,
        /// false) while waiting.
        /// </summary>
        private readonly Action<string, bool, bool, BackupStatus> _updateUi;
        private readonly Action _onBackupCompleted;
        private readonly Translations _translation;
        private readonly Func<string, bool> _isProcessRunning;
        private readonly Action<BackupStatus> _updateProgressStatus;

        public BackupStatusProcessor(
            IBackupService backupService,
            IBackupSettingsManager settingsManager,
            ITelemetryService telemetryService,
            IBackupTimerService backupStatusTimerService,
            string processName,
            Translations translation,
            Action<string, bool, bool, BackupStatus> updateUi,
            Action onBackupCompleted,
            Action<BackupStatus> updateProgressStatus,
            Func<string, bool> isProcessRunning = null)
        {
            _backupService = backupService;
            _settingsManager = settingsManager;
            _telemetryService = telemetryService;
            _backupStatusTimerService = backupStatusTimerService;
            _processName = processName;
            _updateUi = updateUi;
            _onBackupCompleted = onBackupCompleted;
            _translation = translation;
            _updateProgressStatus = updateProgressStatus;
            // A null delegate falls back to CommonUtils.IsProcessRunning, so callers such as tests
            // can supply their own check.
            _isProcessRunning = isProcessRunning ?? CommonUtils.IsProcessRunning;
        }

        public async Task ProcessAsync()
        {
            // The process check comes before any query to the backup service, and it stops polling
            // so the check does not repeat every tick.
            if (!_isProcessRunning(_processName))
            {
                _backupStatusTimerService.StopTimer();
                _updateUi(
                    string.Format(_translation.AcsBackupTool.ServiceNotRunning, BackupToolVariables.TrackType),
                    false,
                    true,
                    BackupStatus.NotStarted);
                return;
            }

            try
            {
                BackupStatus backupStatus = await _backupService.GetSystemBackupResult();
                // The overall result comes from the persisted settings, not from the service
                // response. It is compared below as an exact, case-sensitive string.
                string overallResult = _settingsManager.GetOverallResult();

                switch (backupStatus)
                {
                    case BackupStatus.Completed:
                        _backupStatusTimerService.StopTimer();
                        // The completion callback is optional, but _updateUi and
                        // _updateProgressStatus are invoked without null checks, so they must be
                        // supplied.
                        _onBackupCompleted?.Invoke();

                        // Only the exact strings "Success" and "PartialSuccess" map to success
                        // states. Anything else, including null or "success" in lower case, is
                        // shown as Failed.
                        switch (overallResult)
                        {
                            case "Success":
                                _updateProgressStatus(BackupStatus.CompletedSuccess);
                                break;
                            case "PartialSuccess":
                                _updateProgressStatus(BackupStatus.CompletedPartialSuccess);
                                break;
                            default:
                                _updateProgressStatus(BackupStatus.Failed);
                                break;
                        }

                        // GetFileSize returns 0 for a missing or null path, so a vanished archive
                        // is reported with size 0 and does not throw.
                        long fileSize = FileService.GetFileSize(_settingsManager.GetArchiveFilePath());
                        SendBackupStatusTelemetry(
                            overallResult,
                            false,
                            fileSize);
                        break;

                    case BackupStatus.NotFound:
                    case BackupStatus.Cancelled:
                    case BackupStatus.Failed:
                    case BackupStatus.InternalError:
                        _backupStatusTimerService.StopTimer();

                        _updateUi(
                            $"'{backupStatus}'. {_translation.AcsBackupTool.StartNewBackup}",
                            true,
                            true,
                            BackupStatus.Failed);

                        // Reset clears every persisted setting, including the backup id and
                        // archive path, so the next backup starts from defaults.
                        _settingsManager.Reset();
                        SendBackupStatusTelemetry(
                            backupStatus.ToString(),
                            false);
                        break;

                    // The timer is left running so the next tick polls again. Statuses with no
                    // case here, such as NotStarted, fall through the switch with no action.
                    case BackupStatus.Waiting:
                        _updateUi(
                            _translation.AcsBackupTool.BackupInProgress + "\n" +
                            _translation.AcsBackupTool.OperationMayTakeTime,
                            false,
                            false,
                            BackupStatus.Waiting);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Only OperationCanceledException is caught. Any other exception from
                // GetSystemBackupResult passes to the caller with the timer still running.
                _backupStatusTimerService.StopTimer();
                _updateUi(
                    _translation.AcsBackupTool.OperationCanceled + " " + _translation.AcsBackupTool.StartNewBackup,
                    true,
                    true,
                    BackupStatus.Failed);
                _settingsManager.Reset();
                SendBackupStatusTelemetry(BackupStatus.Failed.ToString(), false);
            }
        }

        /// <summary>
        /// Builds a record under the AcsBackupTool category named "SystemBackup" with the result
        /// string. The archive size is added only when it is given, which happens only on the
        /// Completed path.
        /// </summary>
        private void SendBackupStatusTelemetry(string status, bool isError, long? archiveSize = null)
        {
            var properties = new TelemetryProperties
            {
                { TelemetryProperty.SystemBackupOverallResult, status }
            };

            if (archiveSize.HasValue)
            {
                properties.Add(TelemetryProperty.SystemBackupArchiveSize, archiveSize.Value.ToString());
            }

            var telemetryData = _telemetryService.CreateTelemetryRecord(
                 TelemetryCategory.AcsBackupTool,
                 "SystemBackup",
                 properties,
                 null);

            _telemetryService.SetTelemetryRecord(telemetryData, isError);
        }
    }
}
