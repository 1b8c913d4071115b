using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using ZalroRia.DataModels;
using ZalroRia.PipeHandling.Configuration;
using ZalroRia.PipeHandling.Protocol;
using ZalroRia.PipeHandling.Security;
using ZalroRia.PipeHandling.Server;
using ZalroRia.Utils;
using ZalroRia.Wizard;
using ZalroRia.Wizard.FinishTasks;
using ZalroRia.Wizard.Interfaces;

namespace ZalroRia.PipeHandling.Wizard
{
    /// <summary>
    /// Wizard-specific pipe server service.
    /// Thin wrapper around NamedPipeServer&lt;WizardPipeRequest, WizardPipeResponse&gt; that:
    /// 1. Creates wizard-specific options
    /// 2. Creates the pipe server with security
    /// 3. Generates authentication token
    /// 4. Launches elevated child process
    /// 5. Handles Windows UAC (Win32Exception)
    /// 6. Returns task results
    ///
    /// Provides:
    /// - JSON-based task identity (type names instead of indices)
    /// - Strongly-typed request/response (compiler enforced)
    /// - Graceful recovery with pipe recreation on retry
    ///
    /// Timing Configuration:
    /// - ConnectionTimeout: 60s
    /// - OperationTimeout: 5 minutes (per request/response)
    /// - MaxServerRetryAttempts: 3
    /// </summary>
    public sealed class WizardPipeServerService : IDisposable
    {
        // Windows error code
        private const int ERROR_CANCELLED = 1223; // User clicked No on UAC prompt

        // Services
        private readonly IPipeAuthenticationService _authService;

        // State
        private NamedPipeServer<WizardPipeRequest, WizardPipeResponse>? _pipeServer;
        /// <summary>
        /// Set once and never cleared; this service is not reusable after ExecuteElevatedTasksAsync
        /// returns, because its finally block disposes it.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Creates a new wizard pipe server service.
        /// </summary>
        /// <param name="authService">Authentication service for message signing/validation.</param>
        public WizardPipeServerService(IPipeAuthenticationService authService)
        {
            // The same service instance signs outgoing requests and verifies incoming responses,
            // so both sides must derive signatures from the one token passed to the child.
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        }

        /// <summary>
        /// Executes wizard tasks in an elevated process via named pipe communication.
        /// </summary>
        /// <param name="wizardData">Wizard data to pass to elevated process.</param>
        /// <param name="tasksToExecute">List of tasks to execute in elevated process.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Task results with identified task state (type name + success flag).</returns>
        /// <exception cref="OperationCanceledException">User declined UAC prompt or operation cancelled.</exception>
        /// <exception cref="TimeoutException">Timed out waiting for elevated process to connect.</exception>
        /// <exception cref="InvalidOperationException">Communication error with elevated process.</exception>
        public async Task<List<IdentifiedWizardTaskState>> ExecuteElevatedTasksAsync(
            WizardData wizardData,
            List<IWizardTask> tasksToExecute,
            CancellationToken cancellationToken)
        {
            // Generate cryptographic token for message signing
            string authToken = _authService.GenerateToken();

            // Create wizard-specific options
            var options = NamedPipeOptions.WizardDefaults();

            // Prepare wizard data for transfer to the elevated process
            PrepareWizardData(wizardData, tasksToExecute);

            // Create pipe security (allows admin to connect)
            PipeSecurity? pipeSecurity = NamedPipeServer<WizardPipeRequest, WizardPipeResponse>.CreateElevationPipeSecurity();

            // Create pipe server
            _pipeServer = new NamedPipeServer<WizardPipeRequest, WizardPipeResponse>(
                options,
                _authService,
                pipeSecurity);

            // The pipe server exists before the child is launched, so the elevated process has
            // something to connect to as soon as it starts.
            try
            {
                // Launch elevated process with authentication token
                LaunchElevatedProcess(tasksToExecute, authToken);

                // Create typed request
                var request = new WizardPipeRequest
                {
                    WizardData = wizardData
                };

                // Retry handshake with deadline-based timeout and pipe recreation
                var deadline = DateTime.UtcNow.Add(options.ConnectionTimeout);
                // Counts both the first try and the retries. With MaxServerRetryAttempts = 3, a
                // fourth pass through the loop throws before anything is sent.
                int retryAttempt = 0;

                // The loop exits only by returning a response or by throwing: the attempt limit,
                // the deadline, cancellation, a non-retryable error, or a declined elevation
                // prompt.
                while (true)
                {
                    retryAttempt++;

                    // The attempt limit is checked before the deadline, so when both are reached,
                    // the attempt-count message is the one reported.
                    if (retryAttempt > options.MaxServerRetryAttempts)
                    {
                        throw new TimeoutException(
                            $"Handshake failed after {options.MaxServerRetryAttempts} attempts");
                    }

                    // The deadline is fixed once, before the first attempt, so all retries share
                    // the single ConnectionTimeout budget of 60s rather than getting 60s each.
                    var remaining = deadline - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero)
                    {
                        throw new TimeoutException(
                            $"Timed out waiting for elevated process after {options.ConnectionTimeout.TotalSeconds}s");
                    }

                    // Only IOExceptions that IsRetryableError recognises lead to another attempt.
                    // Timeouts, signature or age failures (UnauthorizedAccessException), bad
                    // lengths (InvalidOperationException) and cancellation propagate at once.
                    try
                    {
                        // Send request and receive response
                        var response = await _pipeServer.SendRequestAndReceiveResponseAsync(
                            request,
                            authToken,
                            cancellationToken).ConfigureAwait(false);

                        // HasErrors only changes the log text. The per-task results are returned
                        // to the caller even when some tasks failed.
                        Log.Info($"Elevated tasks completed: {response.TaskResults.Count} task(s){(response.HasErrors ? " with errors" : "")}");

                        return response.TaskResults;
                    }
                    catch (IOException ex) when (IsRetryableError(ex))
                    {
                        // RecreatePipe drops the broken stream. The next attempt waits for the
                        // child to connect again and resends the same request object.
                        Log.Warn("Server: Connection issue (" + ex.Message + "), retrying...");

                        // Recreate pipe for clean retry
                        _pipeServer.RecreatePipe();
                    }
                }
            }
            catch (Win32Exception win32Ex) when (win32Ex.NativeErrorCode == ERROR_CANCELLED)
            {
                // Error 1223 is raised by Process.Start when the elevation prompt is refused. It
                // is turned into cancellation so callers treat it like a user cancel, not like a
                // failure.
                Log.Warn("User declined UAC elevation prompt");
                throw new OperationCanceledException("User declined UAC prompt", win32Ex);
            }
            finally
            {
                // Cleanup
                Dispose();
            }
        }

        /// <summary>
        /// Checks if an IOException is retryable.
        /// </summary>
        private static bool IsRetryableError(IOException ex)
        {
            // Matching is on message text and is case-insensitive. "Failed to read" and "end of
            // stream" are the texts PipeMessageHelper.ReceiveMessageAsync throws for a short
            // prefix or a stream closed mid-message, so rewording those throws changes retry
            // behaviour.
            return ex.Message.Contains("Failed to read", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("Pipe is broken", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("end of stream", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prepares wizard data by handling state updates before transfer.
        /// </summary>
        /// <param name="wizardData">Wizard data to prepare.</param>
        /// <param name="tasksToExecute">Tasks to execute.</param>
        private void PrepareWizardData(WizardData wizardData, List<IWizardTask> tasksToExecute)
        {
            // Update ManualDateTime if DateAndTimeSettingsTask is being executed
            // This happens because wizard lives in another process, and this needs to be timed correctly
            if (tasksToExecute.Any(task => task is DateAndTimeSettingsTask))
            {
                // With no DateTime section there is nothing to adjust, and the task list is not
                // changed.
                if (wizardData.DateTime != null)
                {
                    // Stopping the timer first fixes Elapsed, so the value added below is exactly
                    // the time that had passed when the data was sent. For example, ManualDateTime
                    // 10:00:00 with 42s elapsed becomes 10:00:42.
                    wizardData.DateTime.Timer.Stop();
                    wizardData.DateTime.ManualDateTime =
                        wizardData.DateTime.ManualDateTime.Add(wizardData.DateTime.Timer.Elapsed);
                }
            }
        }

        /// <summary>
        /// Launches the elevated child process with UAC prompt.
        /// </summary>
        private void LaunchElevatedProcess(List<IWizardTask> tasksToExecute, string authToken)
        {
            // The runas verb only takes effect with UseShellExecute = true. This also means no
            // output redirection or handle to the child's streams is used here.
            var processInfo = new ProcessStartInfo
            {
                FileName = Environment.ProcessPath!,
                Arguments = BuildElevatedArguments(tasksToExecute, authToken),
                Verb = "runas", // Triggers UAC prompt
                UseShellExecute = true
            };

            // The returned Process is not kept; the child is observed only through the pipe. A
            // refused prompt surfaces here as a Win32Exception.
            Process.Start(processInfo);
        }

        /// <summary>
        /// The single command-line argument of the elevated helper: Base64 of the JSON
        /// ElevatedTaskArguments that App and ElevatedTaskHandler read.
        /// </summary>
        internal static string BuildElevatedArguments(IEnumerable<IWizardTask> tasksToExecute, string authToken)
        {
            // Tasks are identified to the child by TaskType, not by list position, so the child
            // resolves them by type name. Duplicates are kept and serialized in order.
            var taskIdentifiers = tasksToExecute.Select(t => t.TaskType).ToList();
            string tasksToExecuteJson = JsonSerializer.Serialize(taskIdentifiers);
            // The task list is Base64-encoded inside the argument JSON, so it travels as an opaque
            // string field that must be decoded on the child side.
            string tasksToExecuteBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(tasksToExecuteJson));

            // Create elevated task arguments with authentication token
            var elevatedArgs = new ElevatedTaskArguments
            {
                TaskData = tasksToExecuteBase64,
                Feature = "wizard",
                AuthToken = authToken,
                ParentProcessId = Environment.ProcessId // Allow client to monitor parent liveness
            };
            // The whole argument object is Base64 text, so the command line carries no quotes or
            // spaces. The token therefore reaches the child as one argument.
            string argsJson = JsonSerializer.Serialize(elevatedArgs);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(argsJson));
        }

        /// <summary>
        /// Disposes resources.
        /// </summary>
        public void Dispose()
        {
            // Dispose runs from the finally block of ExecuteElevatedTasksAsync and may also be
            // called by an owner, so a second call must do nothing.
            if (_disposed)
                return;

            _disposed = true;

            // Disposal errors are swallowed so that they cannot replace the exception already
            // propagating from ExecuteElevatedTasksAsync.
            try
            {
                _pipeServer?.Dispose();
            }
            catch
            {
                // Ignore disposal errors
            }
        }
    }
}
