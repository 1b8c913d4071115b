/*
 * Checks whether a newer release of this application is published and prepares the machine before
 * an installer runs. CheckForUpdatesAsync first checks the connectivity service. It then fetches
 * version metadata through the API service, caches it for GetLatestVersion, and compares its
 * VersionNumber with AppInfo.CurrentVersion. A missing result is reported to telemetry at most
 * once per instance. PrepareForInstallAsync, called on its own, deletes a scheduled task via
 * schtasks.exe and removes an install directory, ignoring failures in either step.
 */
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Telemetry;
using ZalroRia.Telemetry.Service;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ZalroRia.Utils.UpdateServices
{
    /// <summary>
    /// Checks for and prepares the ZalroRia (ART) self-update. Reads the
    /// latest version metadata from the notary API, compares it against the installed
    /// version, and clears the stale install directory ahead of an installer run.
    /// </summary>
    public class AppUpdateService : IUpdateService
    {
        private const string _baseUrl = "https://api.notary.prod.update.connect.vendor.example/";
        private const string _artApiPath = "zalroria/zalroria/amd64/windows/release";

        /// <summary>
        /// Full metadata URL; it is also sent as the telemetry message when the API returns
        /// nothing.
        /// </summary>
        private static readonly string _apiUrl = $"{_baseUrl}v2/telvonex/_trust/tuf/targets/zalroria.json";

        private readonly IApiService _apiService;
        private readonly INetworkConnectivityService _connectivityService;
        private readonly ITelemetryService _telemetryService;

        /// <summary>
        /// Null before any check; updated only when a fetch completes while still online, so an
        /// offline or throwing check keeps the previous value.
        /// </summary>
        private VersionInfo? _latestVersion;
        /// <summary>
        /// Latches after the first telemetry report so repeated failed checks send one record per
        /// instance.
        /// </summary>
        private bool _hasReportedApiUnavailable;

        public AppUpdateService(IApiService apiService, INetworkConnectivityService connectivityService, ITelemetryService telemetryService)
        {
            _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            _connectivityService = connectivityService ?? throw new ArgumentNullException(nameof(connectivityService));
            _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        }

        public VersionInfo? GetLatestVersion()
        {
            return _latestVersion;
        }

        public async Task<bool> IsUpdateAvailableAsync()
        {
            // Offline, Failed and UpToDate all map to false.
            return await CheckForUpdatesAsync() == UpdateCheckResult.Available;
        }

        public async Task<UpdateCheckResult> CheckForUpdatesAsync()
        {
            if (!_connectivityService.IsInternetAvailable)
            {
                return UpdateCheckResult.Offline;
            }

            try
            {
                // Fetch published version info from the API
                var apiResult = await _apiService.GetLatestPublishedVersionInfoAsync(_apiUrl, _artApiPath);
                // Checked again after the await, so a connection lost during the request reports
                // Offline rather than Failed.
                if (!_connectivityService.IsInternetAvailable)
                {
                    return UpdateCheckResult.Offline;
                }

                // A null result and a null Value both count as failure; any failure details go to
                // telemetry.
                _latestVersion = apiResult?.Value;
                if (_latestVersion == null)
                {
                    ReportApiFailure(apiResult?.Failure);
                    return UpdateCheckResult.Failed;
                }

                var installedVersion = AppInfo.CurrentVersion;
                // Without an installed version there is nothing to compare, so the check fails
                // even though _latestVersion is now cached.
                if (installedVersion == null)
                {
                    return UpdateCheckResult.Failed;
                }

                // Only a strictly greater published version is Available; an equal or older one
                // reports UpToDate.
                return _latestVersion.VersionNumber.CompareTo(installedVersion) > 0
                    ? UpdateCheckResult.Available
                    : UpdateCheckResult.UpToDate;
            }
            catch (Exception ex)
            {
                Log.Error("ART update check failed: " + ex.Message);
                // Exceptions are classed by current connectivity, e.g. a request that threw after
                // the link dropped yields Offline.
                return _connectivityService.IsInternetAvailable ? UpdateCheckResult.Failed : UpdateCheckResult.Offline;
            }
        }

        private void ReportApiFailure(ApiFailureInfo? failure)
        {
            // A null failure reports nothing and leaves the latch unset, so a later check that has
            // details can still report.
            if (failure == null || _hasReportedApiUnavailable)
                return;

            _hasReportedApiUnavailable = true;
            var props = new TelemetryProperties
            {
                { TelemetryProperty.Message, _apiUrl },
                { TelemetryProperty.ApiErrorType, failure.ErrorType }
            };
            if (failure.StatusCode.HasValue)
                props.Add(TelemetryProperty.HttpStatusCode, failure.StatusCode.Value.ToString());
            // Status code and body are added only when present, and the body is passed through
            // TelemetrySanitizer first.
            if (!string.IsNullOrEmpty(failure.Body))
                props.Add(TelemetryProperty.ApiErrorBody, TelemetrySanitizer.Sanitize(failure.Body));
            var record = _telemetryService.CreateTelemetryRecord(TelemetryCategory.AutoUpdateUserControl, "ArtApiUnavailable", props);
            _telemetryService.SetTelemetryRecord(record, limitBypass: false);
        }

        public async Task PrepareForInstallAsync()
        {
            // Remove scheduled task and old install directory before running a new installer.
            try
            {
                var deleteTaskStartInfo = new ProcessStartInfo
                {
                    FileName = "schtasks.exe",
                    Arguments = "/delete /tn \"TELVONEX\\Telvonex CheckDrive\" /f",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // Awaiting the exit finishes task removal before the directory delete starts; a
                // null process skips the wait.
                using var deleteTaskProcess = Process.Start(deleteTaskStartInfo);
                if (deleteTaskProcess != null)
                    await deleteTaskProcess.WaitForExitAsync();
            }
            catch (Exception)
            {
                // Keep launching installer even if scheduled task cleanup fails.
            }

            try
            {
                // Deleted recursively only when present; any error, e.g. a file in use, is
                // swallowed so the installer run can go ahead.
                string artInstallDir = @"C:\Telvonex\xa";
                if (Directory.Exists(artInstallDir))
                    Directory.Delete(artInstallDir, recursive: true);
            }
            catch (Exception)
            {
                // Keep updater flow resilient if cleanup fails; installer run may still succeed.
            }
        }

    }
}
