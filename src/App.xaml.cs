/*
 * Startup follows one of three paths, chosen by the first command-line argument. The
 * uninstall-cleanup path prompts about user data and exits. The elevated path decodes base64 JSON
 * and runs either the wizard handler or a named-pipe server, then exits with a status code. The
 * normal path initializes app info and the service provider, starts a background connectivity
 * probe, and allows only one running instance through a named system mutex. It then starts switch
 * monitoring when NvrModel reports a managed switch and shows the wizard or the main window.
 * Static flags set during startup steer OnExit, which clears the switch token, sends exit
 * telemetry with a bounded wait, releases the mutex and disposes the service provider last.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DependencyInjection;
using ZalroRia.Wizard;
using ZalroRia.DataModels;
using ZalroRia.PipeHandling;
using ZalroRia.SwitchUtils;
using ZalroRia.Telemetry;
using ZalroRia.Utils;
using Microsoft.Extensions.DependencyInjection;
using Telvonex.UI.Components;
using ZalroRia.Wizard.FinishTasks;

namespace ZalroRia
{
    public partial class App : Application
    {
        /// <summary>
        /// Static so OnExit can reach the handle created in IsSingleInstance; it stays open for the
        /// life of the process.
        /// </summary>
        private static Mutex? _singleInstanceMutex;
        /// <summary>
        /// Set only from IsSingleInstance's result, so a process that lost the race or timed out
        /// never calls ReleaseMutex on a mutex it does not hold.
        /// </summary>
        private static bool _ownsMutex;

        /// <summary>
        /// True when this process runs a single background task and exits without showing a window.
        /// Such processes never register a switch token, so <see cref="OnExit"/> does not clear it.
        /// </summary>
        private static bool _isMinimalInitProcess;
        /// <summary>
        /// Stays null on the uninstall and elevated paths and until service resolution on the
        /// normal path, so errors before then are logged but not sent as telemetry.
        /// </summary>
        private ITelemetryService? _telemetryService;

        // Feature ids carried in the elevated relaunch arguments
        private const string FeatureWizard = "wizard";
        /// <summary>
        /// Matched with == against the deserialized Feature value, so the comparison is ordinal and
        /// case-sensitive.
        /// </summary>
        private const string FeatureBackupTool = "backupTool";

        /// <summary>
        /// Process exit code reported to the parent on successful completion; non-zero signals failure.
        /// </summary>
        private const int ExitCodeSuccess = 0;

        /// <summary>
        /// Sentinel argument marking this process as a self-restart: the predecessor is still draining,
        /// so the mutex acquisition is retried briefly instead of racing the predecessor's teardown.
        /// </summary>
        public const string RestartArgument = "--restart";

        /// <summary>
        /// Set in InitializeApplicationAsync before TryEnsureSingleInstance runs, because
        /// IsSingleInstance reads it to decide whether to wait for the mutex.
        /// </summary>
        private static bool _isRestart;

        /// <summary>
        /// Process exit code reported to the parent when elevated task execution fails; non-zero signals failure.
        /// </summary>
        private const int ExitCodeElevatedTaskFailure = 1;

        /// <summary>
        /// Any exception from initialization, including one thrown after an await, lands in this
        /// catch, which reports it and shuts the application down instead of leaving a half-started
        /// process.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            try
            {
                await InitializeApplicationAsync(e);
            }
            catch (Exception ex)
            {
                SendErrorTelemetry(TelemetryCategory.App, "UnexpectedStartupError", ex);
                Log.Error($"An unexpected error occurred during startup: {ex.Message}");
                Current.Shutdown();
            }
        }

        private async Task InitializeApplicationAsync(StartupEventArgs e)
        {
            // The cleanup argument is checked before anything else. Only essentials and the theme
            // are set up, and the process shuts down with exit code 0 even when cleanup throws.
            if (e.Args.Length > 0 && string.Equals(e.Args[0],
                    "--uninstall-cleanup",
                    StringComparison.OrdinalIgnoreCase))
            {
                _isMinimalInitProcess = true;
                try
                {
                    AppInfo.InitializeEssentials();
                    new ThemeManager(new ThemeSelectorService(), new RegistryWindowsThemeReader())
                        .ApplyWindowsThemeOrDefault(AppTheme.Light);
                    UninstallCleanup.PromptAndRemoveUserData();
                }
                catch (Exception ex)
                {
                    Log.Error($"App: Uninstall cleanup failed: {ex.GetType().Name}: {ex.Message}");
                }
                finally
                {
                    Environment.ExitCode = ExitCodeSuccess;
                    Current.Shutdown();
                }

                return;
            }

            // Self-restart: the relaunched process waits for the predecessor to release the mutex.
            _isRestart = e.Args.Length > 0 && string.Equals(e.Args[0],
                RestartArgument, StringComparison.OrdinalIgnoreCase);

            // Handle arguments for elevated tasks
            if (e.Args.Length > 0 && !_isRestart)
            {
                // Wrap in try-catch so invalid or unexpected args don't crash; fall back to normal startup
                try
                {
                    // Only the first argument is parsed. It must be base64 of UTF-8 JSON, and a
                    // bad encoding or bad JSON leaves taskArgs null so startup continues as a
                    // normal launch.
                    string encodedArgs = e.Args[0];
                    byte[]? jsonBytes = null;
                    try
                    {
                        jsonBytes = Convert.FromBase64String(encodedArgs);
                    }
                    catch (FormatException ex)
                    {
                        Log.Error($"App: Args not valid base64: {ex.Message}");
                    }

                    ElevatedTaskArguments? taskArgs = null;
                    if (jsonBytes != null)
                    {
                        string argsJson = Encoding.UTF8.GetString(jsonBytes);
                        try
                        {
                            taskArgs =
                                JsonSerializer.Deserialize<ElevatedTaskArguments>(argsJson);
                        }
                        catch (JsonException ex)
                        {
                            Log.Error($"App: Args not valid JSON: {ex.Message}");
                        }
                    }

                    // A null result or a Feature other than the two known ids also falls through
                    // to the interactive startup below.
                    if (taskArgs != null)
                    {
                        if (taskArgs.Feature == FeatureWizard ||
                            taskArgs.Feature == FeatureBackupTool)
                        {
                            _isMinimalInitProcess = true;
                            AppInfo.InitializeEssentials();
                            // Both returns still run the finally, so Shutdown is called on success
                            // and on failure; only the exit code tells the parent which happened.
                            try
                            {
                                await ProcessElevatedTaskAsync(e.Args, taskArgs);
                                Environment.ExitCode = ExitCodeSuccess;
                                return;
                            }
                            catch (Exception ex)
                            {
                                Log.Error($"App: Elevated task failed: {ex.GetType().Name}: {ex.Message}");
                                Environment.ExitCode = ExitCodeElevatedTaskFailure;
                                return;
                            }
                            finally
                            {
                                Current.Shutdown();
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    Log.Error($"App: Unexpected error processing args: {ex.Message}");
                }
            }

            // From here on is the interactive path, reached when there are no arguments, on a
            // restart, or when the arguments were not a recognised elevated task.
            AppInfo.Initialize();
            
            IServiceProvider serviceProvider = ServiceProviderBuilder.ServiceProvider;

            // Start connectivity detection before any network-touching subsystem.
            _ = StartConnectivityMonitoringAsync(serviceProvider.GetRequiredService<Utils.INetworkConnectivityService>());

            // Resolved before the single-instance check so that later startup failures such as the
            // switch monitor error can be reported.
            _telemetryService = serviceProvider.GetRequiredService<ITelemetryService>();

            // A false result from either a held mutex or an exception during the check ends this
            // process before any window or switch monitoring starts.
            if (!TryEnsureSingleInstance())
            {
                UIManager.MessageBox(
                    @"Another instance of this application is already running.",
                    string.Empty, MessageBoxButton.OK);
                Current.Shutdown();
                return;
            }

            // Only NVRs with a managed switch need the switch monitor.
            if (NvrModel.HasManagedSwitch)
            {
                var switchMonitor = serviceProvider.GetRequiredService<SwitchMonitor>();
                try
                {
                    // A monitor that fails to start is treated as fatal: the error is reported and
                    // the app shuts down without showing a window.
                    switchMonitor.StartMonitoring();
                }
                catch (Exception ex)
                {
                    SendErrorTelemetry(TelemetryCategory.App, "SwitchMonitorStartError", ex);
                    Log.Error($"An error occurred during switch initialization: {ex.Message}");
                    Current.Shutdown();
                    return;
                }
            }

            WindowsImageUtils
                .BlockWizardIfImageNotSupported();

            // Migration runs before IsWizardFlagSet so the window choice below reads the migrated
            // flag.
            CommonUtils.CheckAndMigrateWizardFlag();

            Window mainWindow;
            // The wizard opens only for a user in the administrators group whose wizard flag is
            // not yet set; any other combination opens the main window.
            if (AdminUtils.IsUserAdminGroup() && !CommonUtils.IsWizardFlagSet())
            {
                mainWindow = serviceProvider.GetRequiredService<WizardWindow>();
            }
            else
            {
                mainWindow = serviceProvider.GetRequiredService<MainAppWindow>();
            }

            mainWindow.Show();
        }

        /// <summary>
        /// The caller discards this task, so every exception is caught and logged here rather than
        /// leaving a faulted task unobserved.
        /// </summary>
        private static async Task StartConnectivityMonitoringAsync(Utils.INetworkConnectivityService connectivityService)
        {
            try
            {
                await connectivityService.InitializeAsync();
            }
            catch (Exception ex)
            {
                Log.Error($"App: Initial connectivity probe failed ({ex.GetType().Name}): {ex.Message}");
            }
        }

        /// <summary>
        /// The wizard handler receives the raw argument array while the pipe server receives the
        /// parsed arguments. The using declaration disposes the server once its await completes or
        /// throws.
        /// </summary>
        private async Task ProcessElevatedTaskAsync(string[] args, ElevatedTaskArguments taskArgs)
        {
            if (taskArgs.Feature == FeatureWizard)
            {
                var handler = new ElevatedTaskHandler();
                await handler.HandleElevatedTasksAsync(args);
            }
            else if (taskArgs.Feature == FeatureBackupTool)
            {
                using var pipeServerHandler = new NamedPipeServer();
                await pipeServerHandler.StartNamedPipeServerAsync(taskArgs);
            }
        }

        /// <summary>
        /// On an exception the user sees this error message and then, from the caller, the
        /// another-instance message, since false is returned.
        /// </summary>
        private static bool TryEnsureSingleInstance()
        {
            try
            {
                return IsSingleInstance();
            }
            catch (Exception ex)
            {
                UIManager.MessageBox($"An error occurred: {ex.Message}",
                    string.Empty,
                    MessageBoxButton.OK);
                return false;
            }
        }

        /// <summary>
        /// How long a self-restarted process waits for the still-draining predecessor to release the mutex.
        /// </summary>
        private static readonly TimeSpan RestartMutexWaitTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The constructor requests initial ownership, so createdNew true means this process holds
        /// the mutex. An ordinary second launch gets false and is refused, while a restarted
        /// process may wait for it.
        /// </summary>
        private static bool IsSingleInstance()
        {
            _singleInstanceMutex = new Mutex(true, "Recorder Toolbox", out var createdNew);

            // Self-restart handoff: wait briefly for the predecessor to release the mutex.
            if (!createdNew && _isRestart)
            {
                try
                {
                    // For example, a predecessor that releases after 2 seconds gives true and
                    // startup continues; one still holding after 5 seconds gives false and this
                    // process exits.
                    createdNew = _singleInstanceMutex.WaitOne(RestartMutexWaitTimeout);
                }
                catch (AbandonedMutexException)
                {
                    createdNew = true; // predecessor died without releasing; we now own it
                }
            }

            // Ownership is recorded whether or not it was gained, so OnExit can skip the release
            // when this process never held the mutex.
            _ownsMutex = createdNew;
            return createdNew;
        }

        /// <summary>
        /// Telemetry failures are caught and only logged, so reporting an error never replaces the
        /// error path that called it.
        /// </summary>
        private void SendErrorTelemetry(TelemetryCategory category, string label, Exception ex)
        {
            if (_telemetryService == null) return;

            try
            {
                var telemetryRecord = _telemetryService.CreateTelemetryRecord(category, label, exception: ex);
                _telemetryService.SendEventOrException(telemetryRecord, flush: true);
            }
            catch (Exception telEx)
            {
                Log.Warn($"Failed to send error telemetry: {telEx.Message}");
            }
        }

        /// <summary>
        /// Steps run in order because the token manager and telemetry service both come from the
        /// provider, which is disposed only at the end.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // A minimal-init process never registered a switch token, so it must not clear one.
            if (!_isMinimalInitProcess)
            {
                // Clear switch token so the app state is reset.
                ServiceProviderBuilder.ServiceProvider
                    .GetService<ZalroRia.SwitchUtils.TokenManager>()
                    ?.ClearToken();
            }

            // Falls back to "Unknown" when no window stored a name or the stored value is not a
            // string.
            var closedWindowName = Current.Properties["ClosedWindowName"] as string ?? "Unknown";

            if (_telemetryService != null)
            {
                try
                {
                    var exitTelemetryTask = _telemetryService.SendExitTelemetryAsync(closedWindowName);

                    // The wait is capped at two seconds so a slow telemetry endpoint cannot hold
                    // up shutdown; a timeout only logs and exit continues.
                    if (!exitTelemetryTask.Wait(TimeSpan.FromSeconds(2)))
                    {
                        Log.Debug("Exit telemetry timed out; proceeding");
                    }
                    else if (exitTelemetryTask.IsFaulted)
                    {
                        Log.Warn($"Exit telemetry failed: {exitTelemetryTask.Exception?.GetBaseException()?.Message ?? "Unknown error"}");
                    }
                    else
                    {
                        Log.Debug("Exit telemetry completed successfully");
                    }
                }
                catch (Exception telemetryEx)
                {
                    Log.Warn($"Exit telemetry attempt threw: {telemetryEx.Message}");
                }
            }
            else
            {
                Log.Debug("Exit telemetry skipped: telemetry service not initialized.");
            }

            // Release mutex outside the telemetry try/catch; only the owning instance releases it.
            if (_ownsMutex)
            {
                try
                {
                    // The release is guarded by the catch because ReleaseMutex throws if the
                    // calling thread does not own the mutex.
                    _singleInstanceMutex?.ReleaseMutex();
                    _singleInstanceMutex?.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Warn($"Failed to release mutex: {ex.Message}");
                }
            }

            // Disposed last since the token clearing and exit telemetry above depend on services
            // from this provider.
            ServiceProviderBuilder.Dispose();
            base.OnExit(e);
        }
    }
}
