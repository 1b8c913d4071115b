/*
 * Starts a system backup on a local HTTPS service and polls for its result, storing the returned
 * backup id, statuses and archive path through the injected settings manager. UpdateEndpointUrls
 * builds both endpoint URLs from the local port, so it has to run before StartSystemBackup or
 * GetSystemBackupResult. Both of those post JSON through ExecuteServerRequestAsync and read
 * top-level fields with ExtractValueFromJson. Failures are not thrown to the caller: they are
 * reported through UpdateUIAndHandleExceptionEvent and recorded as Fail or InternalError in the
 * settings.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ZalroRia.AcsBackupTool.Models;
using ZalroRia.AcsBackupTool.Services;
using ZalroRia.Utils;
using System.Security.Principal;
using System.Threading.Tasks;
using static ZalroRia.AcsBackupTool.Services.CertificateValidator;
using System.IO;
using System.Configuration;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZalroRia.AcsBackupTool
{
    public class BackupService : IBackupService
    {
        private int _portNumber;
        private const string BaseUrl = "https://localhost:";
        private const string StartSystemBackupEndpointPath = "/Acs/Api/SystemBackupFacade/StartSystemBackup";
        private const string GetSystemBackupResultEndpointPath = "/Acs/Api/SystemBackupFacade/GetSystemBackupResult";
        /// <summary>
        /// Both URLs stay null until UpdateEndpointUrls runs; ExecuteServerRequestAsync builds a
        /// Uri from the URL outside its try block, so a null URL throws to the caller instead of
        /// being reported.
        /// </summary>
        private string StartSystemBackupEndpointUrl { get; set; }
        private string GetSystemBackupResultEndpointUrl { get; set; }

        private readonly IBackupSettingsManager _settingsManager;
        /// <summary>
        /// Raised with a user-facing message and the exception; the exception is null when the
        /// server answered with a non-success status code.
        /// </summary>
        public event Action<string, Exception> UpdateUIAndHandleExceptionEvent;

        public BackupService(IBackupSettingsManager settingsManager)
        {
            _settingsManager = settingsManager;
        }

        public void UpdateEndpointUrls()
        {
            _portNumber = AcsUtils.PortNumberBase();
            StartSystemBackupEndpointUrl = $"{BaseUrl}{_portNumber}{StartSystemBackupEndpointPath}";
            GetSystemBackupResultEndpointUrl = $"{BaseUrl}{_portNumber}{GetSystemBackupResultEndpointPath}";
        }

        /// <summary>
        /// Posts an empty body and, when the response has a SystemBackupId, stores it and marks the
        /// request Success. A failed request or a missing id marks it Fail. If saving the settings
        /// throws, the event reports it and this call sets no request status.
        /// </summary>
        public async Task StartSystemBackup()
        {
            // Empty StartSystemBackupArgs
            string startSystemBackupArgs = String.Empty;
            string responseData = await ExecuteServerRequestAsync(startSystemBackupArgs, StartSystemBackupEndpointUrl);

            if (responseData != null)
            {
                string systemBackupId = ExtractValueFromJson(responseData, "SystemBackupId");
                if (systemBackupId != null)
                {
                    try
                    {
                        _settingsManager.SetSystemBackupId(systemBackupId);
                        _settingsManager.SetRequestStatus(RequestStatus.Success);
                    }
                    catch (ConfigurationErrorsException ex)
                    {
                        UpdateUIAndHandleExceptionEvent?.Invoke("Backup settings could not be saved.", ex);
                    }
                }
                else
                {
                    _settingsManager.SetRequestStatus(RequestStatus.Fail);
                }
            }
            else
            {
                _settingsManager.SetRequestStatus(RequestStatus.Fail);
            }
        }

        /// <summary>
        /// Posts the stored id and copies BackupStatus and OverallResult into the settings, but
        /// only when BackupStatus is present. A missing archive path leaves the stored path and
        /// copy status unchanged.
        /// </summary>
        public async Task<BackupStatus> GetSystemBackupResult()
        {
            string systemBackupId = _settingsManager.GetSystemBackupId();
            string startSystemBackupArgs = "{\"SystemBackupId\": \"" + systemBackupId + "\"}";
            var responseData = await ExecuteServerRequestAsync(startSystemBackupArgs, GetSystemBackupResultEndpointUrl);

            if (responseData != null)
            {
                string backupStatusValue = ExtractValueFromJson(responseData, "BackupStatus");
                string overallResult = ExtractValueFromJson(responseData, "OverallResult");
                // Collapses doubled backslashes left in the value, so C:\\Backups\\a.zip becomes
                // C:\Backups\a.zip.
                string archiveFilePath = ExtractValueFromJson(responseData, "ArchiveFilePath")?.Replace(@"\\", @"\");

                if (backupStatusValue != null)
                {
                    _settingsManager.SetBackupStatus(backupStatusValue);
                    _settingsManager.SetOverallResult(overallResult);

                    if (!string.IsNullOrEmpty(archiveFilePath))
                    {
                        _settingsManager.SetArchiveFilePath(archiveFilePath);
                        // Points the shared backup folder at the archive's directory, C:\Backups
                        // in the example above, so later steps look for the file there.
                        BackupToolVariables.BackupDir = Path.GetDirectoryName(archiveFilePath);
                        _settingsManager.SetCopyStatus(CopyStatus.FileCreated);
                    }
                }
            }
            // Returns the stored status rather than the parsed one. After a failed request this is
            // InternalError, set by ExecuteServerRequestAsync, and after a parse failure it is
            // whatever was stored before.
            return _settingsManager.GetBackupStatus();
        }

        /// <summary>
        /// Creates and disposes a client per call, which also disposes the handler. It sends
        /// Windows default credentials only when the current identity is authenticated, and checks
        /// the server certificate with CertificateValidator.ValidateServerCertificate. Returns the
        /// response body, or null after reporting the failure and setting
        /// BackupStatus.InternalError.
        /// </summary>
        public async Task<string> ExecuteServerRequestAsync(string jsonData, string endpointUrl)
        {
            var handler = new HttpClientHandler
            {
                UseDefaultCredentials = WindowsIdentity.GetCurrent().IsAuthenticated,
                ServerCertificateCustomValidationCallback = ValidateServerCertificate
            };
            var httpClient = new HttpClient(handler)
            {
                BaseAddress = new Uri(endpointUrl),
                Timeout = TimeSpan.FromSeconds(30)
            };

            try
            {
                httpClient.DefaultRequestHeaders.Accept.Clear();

                var content = new StringContent(jsonData, Encoding.UTF8, "application/json");

                try
                {
                    // Exceeding the 30-second timeout surfaces as an exception here and takes the
                    // catch path below.
                    var response = await httpClient.PostAsync(endpointUrl, content);
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        UpdateUIAndHandleExceptionEvent?.Invoke("Request failed.", null);
                        _settingsManager.SetBackupStatus(BackupStatus.InternalError);
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    UpdateUIAndHandleExceptionEvent?.Invoke("Request failed.", ex);
                    _settingsManager.SetBackupStatus(BackupStatus.InternalError);
                    return null;
                }
            }
            finally
            {
                httpClient?.Dispose();
            }
        }

        /// <summary>
        /// Parses only the top level of the JSON into a dictionary and returns the value as text.
        /// Returns null when the key is absent, the value is null, or parsing fails; a parse
        /// failure is also reported through the event.
        /// </summary>
        private string ExtractValueFromJson(string json, string key)
        {
            try
            {
                var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                if (data != null && data.TryGetValue(key, out object value))
                {
                    return value?.ToString();
                }
            }
            catch (Exception ex)
            {
                UpdateUIAndHandleExceptionEvent?.Invoke("JSON parsing error:", ex);
            }

            return null;
        }
    }
}
