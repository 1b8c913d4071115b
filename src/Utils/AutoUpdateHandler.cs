/*
 * Checks a remote endpoint for a newer release, downloads its installer into the user's Downloads
 * folder with progress reporting, checks the file's length and SHA-512, and runs it elevated
 * through msiexec. IsUpdateAvailable has to run first and get a response, because it fills
 * _latestPublishedArt, which the path, download, validation and cleanup methods all read. The
 * static _autoUpdateChecked flag limits non-forced checks to one per process across every
 * instance. A failed download or failed validation deletes the file at the given path.
 * HandleInstallationAsync deletes a fixed directory before starting the installer.
 */
using ZalroRia.DataModels;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using ZalroRia.Controls;
using ZalroRia.Configuration;
using System.ComponentModel;
using System.Windows;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalroRia.DependencyInjection;

namespace ZalroRia.Utils
{
    public class AutoUpdateHandler
    {
        private static readonly Translations translation = AppInfo.Translation;

        // API URLs
        private static readonly string _baseUrl = "https://api.update.example/";
        private static readonly string _apiUrl = $"{_baseUrl}v2/telvonex/_trust/tuf/targets/zalroria.json";
        /// <summary>
        /// Static, so the once-per-process limit is shared by every instance; it is set before the
        /// request is sent, so a check that throws still counts as done.
        /// </summary>
        private static bool _autoUpdateChecked = false;

        // Version information
        private readonly Version _installedArtVersion = AppInfo.CurrentVersion;

        /// <summary>
        /// Stays null until IsUpdateAvailable gets a response; the other members that read it must
        /// only be called after that.
        /// </summary>
        private VersionInfo _latestPublishedArt;

        private readonly string _downloadFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        
        // Services and handlers
        private readonly ApiService apiService;

        private readonly string artApiPath = "zalroria/zalroria/amd64/windows/release";

        public AutoUpdateHandler(ApiService apiService)
        {
            this.apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
           
        }

        public string GetDownloadDestinationPath()
        {
            return Path.Combine(_downloadFolderPath, _latestPublishedArt.FileName);
        }
        #region Update Check Methods

        public async Task<bool> IsUpdateAvailable(bool forceCheck = false)
        {
            // A second non-forced call returns false even when the first call found an update, so
            // callers must keep the first result or pass forceCheck.
            if (!forceCheck && _autoUpdateChecked)
            {
                return false;
            }

            // Returning here leaves _autoUpdateChecked unset, so a later call made while online
            // still runs the check.
            if (!NetworkUtils.IsInternetAvailable)
            {
                return false;
            }

            _autoUpdateChecked = true;

            try
            {
                // A null response leaves the field null through the null-conditional access, and
                // the comparison below then returns false.
                _latestPublishedArt = (await apiService.GetLatestPublishedVersionInfoAsync(_apiUrl, artApiPath))?.Value;

                // Only a strictly newer version counts: installed 1.4.0 against published 1.5.0
                // gives true, while an equal or older published version gives false.
                return _latestPublishedArt != null && _latestPublishedArt.VersionNumber.CompareTo(_installedArtVersion) > 0;
            }
            catch (Exception ex)
            {
                // Errors are shown to the user here rather than rethrown, so callers only see
                // false.
                UIManager.MessageBox($"Failed to retrieve information if a newer version of ZalroRia is available. \nError: {ex.Message}",
                    translation.Common.Error, MessageBoxButton.OK, Controls.CustomMessageBoxWindow.MessageBoxIcon.Error);
                return false;
            }
        }

        #endregion

        #region Download and Install Methods

        internal async Task<bool> DownloadInstallerAsync(string destinationPath, IProgress<double> progress)
        {
            try
            {
                var success = await DownloadFileAsync(_latestPublishedArt.DownloadUrl, destinationPath, progress);

                // Removes a partial file so a truncated installer is not left at the destination.
                if (!success && File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }

                return success;
            }
            catch (Exception ex)
            {
                UIManager.MessageBox(ex.Message);
            }

            return false;
        }

        internal async Task<bool> ValidateDownloadedFileAsync(string filePath)
        {
            try
            {
                var expectedSha512 = _latestPublishedArt.Sha512;
                var expectedLength = _latestPublishedArt.Length;

                // Hashing runs on the thread pool so the calling thread is not blocked, and the
                // service comes from the global service provider.
                var success = await Task.Run(() =>
                    ServiceProviderBuilder.ServiceProvider.GetRequiredService<IFileIntegrityService>().ValidateFileIntegrity(filePath, expectedLength, expectedSha512));

                // A file whose length or hash does not match is deleted so it cannot be run later.
                if (!success && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                return success;
            }
            catch (Exception ex)
            {
                UIManager.MessageBox(ex.Message);
                return false;
            }
        }

        private static async Task<bool> DownloadFileAsync(string downloadUrl, string destinationPath, IProgress<double> progress)
        {
            // Starts at zero, so the seek below writes from the start of the file; it also counts
            // the bytes used for progress.
            long downloadedBytes = 0;

            try
            {
                using (var client = new HttpClient())
                {
                    // A timeout surfaces as TaskCanceledException, which the handlers below turn
                    // into a false result.
                    client.Timeout = TimeSpan.FromSeconds(2);

                    using (var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
                    {
                        // ResponseHeadersRead returns once the headers arrive, so the body is
                        // streamed in chunks instead of being buffered whole.
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                        {
                            response.EnsureSuccessStatusCode();

                            // The value is -1 when the server sends no Content-Length, and
                            // progress then stays at 0.
                            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                            var buffer = new byte[8192];
                            var isMoreToRead = true;

                            using (var stream = await response.Content.ReadAsStreamAsync())
                            using (var fileStream = new FileStream(destinationPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                            {
                                fileStream.Seek(downloadedBytes, SeekOrigin.Begin);

                                while (isMoreToRead)
                                {
                                    var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                                    if (bytesRead == 0)
                                    {
                                        isMoreToRead = false;
                                    }
                                    else
                                    {
                                        await fileStream.WriteAsync(buffer, 0, bytesRead);

                                        downloadedBytes += bytesRead;
                                        // For example, 4,096 bytes read of 8,192 reports 50.
                                        double progressPercentage = totalBytes > 0 ? (downloadedBytes * 100.0) / totalBytes : 0;
                                        progress?.Report(progressPercentage);
                                    }
                                }

                                // True is returned only after the stream reports end of data with
                                // a zero-byte read.
                                return true;
                            }
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
            }
            catch (OperationCanceledException) 
            {
            }
            catch (IOException) 
            {
            }
            catch (Exception) 
            {
            }

            // Every exception from the download is swallowed by the handlers above and comes out
            // as false.
            return false;
        }

        internal void CleanupInstallationArtifacts()
        {
            // Builds the same path as GetDownloadDestinationPath; a delete failure is ignored.
            var filePath = Path.Combine(_downloadFolderPath, _latestPublishedArt.FileName);

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception)
            {
            }
        }

        public async Task HandleInstallationAsync(string installerPath)
        {
            var destinationDirectory = @"C:\Telvonex\xa";

            if (Directory.Exists(destinationDirectory))
            {
                // Deletes recursively, and any error here reaches the caller before the installer
                // is started.
                Directory.Delete(destinationDirectory, true);
            }

            await RunInstallerAsync(installerPath);
        }

        #endregion

        private static async Task RunInstallerAsync(string installerPath)
        {
            // The path is placed inside a quoted cmd argument, where a quote would end the
            // argument and % would expand environment variables; a null path passes this check.
            if (installerPath != null && installerPath.IndexOfAny(new[] { '"', '%' }) >= 0)
            {
                throw new ArgumentException("The installer path contains invalid characters.", nameof(installerPath));
            }

            // The && means the delete runs only when the query finds the scheduled task.
            string deleteTaskCommand = $"schtasks /query /tn \"TELVONEX\\Telvonex CheckDrive\" >nul 2>&1 && schtasks /delete /tn \"TELVONEX\\Telvonex CheckDrive\" /f";
            string installCommand = $"msiexec /i \"{installerPath}\" /qb- AL=yes";
            // With &, msiexec runs whether or not the task deletion succeeds, and as the last
            // command its exit code becomes cmd's exit code.
            string command = $"/c {deleteTaskCommand} & {installCommand}";
            
            // UseShellExecute with the runas verb asks for elevation, which is how the installer
            // gets administrator rights.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    FileName = "cmd.exe",
                    Arguments = command,
                    Verb = "runas"
                }
            };

            try
            {
                process.Start();
                await Task.Run(() => process.WaitForExit());

                if (process.ExitCode != 0 && process.ExitCode != 3010) // 3010 is a successful install (requires reboot)
                {
                    if (process.ExitCode == 1602) // Installation was cancelled
                    {
                        throw new OperationCanceledException();
                    }
                    throw new Exception($"Installation failed with error code: {process.ExitCode}");
                }
            }
            catch (Win32Exception winEx) when (winEx.NativeErrorCode == 1223)
            {
                // Declining the elevation prompt ends up here and, like exit code 1602, reaches
                // callers as a cancellation rather than a failure.
                throw new OperationCanceledException();
            }
        }
    }
}
