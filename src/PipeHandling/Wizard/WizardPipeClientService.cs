using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalroRia.DataModels;
using ZalroRia.PipeHandling.Client;
using ZalroRia.PipeHandling.Configuration;
using ZalroRia.PipeHandling.Security;
using ZalroRia.Utils;
using ZalroRia.Wizard.FinishTasks;
using ZalroRia.Wizard.Interfaces;

namespace ZalroRia.PipeHandling.Wizard
{
    /// <summary>
    /// Wizard-specific pipe client service. Runs in elevated process.
    /// Connects to parent wizard, receives work, executes tasks, and sends results back.
    /// </summary>
    public sealed class WizardPipeClientService : IDisposable
    {
        private readonly IPipeAuthenticationService _authService;
        private readonly int? _parentProcessId;
        private NamedPipeClient<WizardPipeRequest, WizardPipeResponse> _pipeClient;
        private List<IdentifiedWizardTaskState> _lastTaskResults;
        private bool _disposed;
        
        /// <summary>
        /// Initializes a new instance of the WizardPipeClientService class.
        /// </summary>
        /// <param name="authService">The authentication service for pipe connections.</param>
        /// <param name="parentProcessId">Optional parent process ID for validation.</param>
        public WizardPipeClientService(
            IPipeAuthenticationService authService,
            int? parentProcessId = null)
        {
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _parentProcessId = parentProcessId;
        }
        
        /// <summary>
        /// Executes wizard tasks received from the parent process.
        /// </summary>
        /// <param name="authToken">The authentication token for the pipe connection.</param>
        /// <param name="taskIdentifiers">List of task identifier names to execute.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>List of task results.</returns>
        public async Task<List<IdentifiedWizardTaskState>> ExecuteTasksAsync(
            string authToken,
            List<string> taskIdentifiers,
            CancellationToken cancellationToken)
        {
            // The pipe client is created per call, and the finally block disposes this service, so
            // each instance runs only once.
            var options = NamedPipeOptions.WizardDefaults();
            
            _pipeClient = new NamedPipeClient<WizardPipeRequest, WizardPipeResponse>(
                options,
                _authService,
                _parentProcessId);
            
            try
            {
                await _pipeClient
                    .ReceiveRequestAndSendResponseAsync(
                        request => ProcessRequest(request, taskIdentifiers),
                        authToken,
                        cancellationToken)
                    .ConfigureAwait(false);
                
                Log.Info("Elevated process: Task execution completed");
                
                // Set by ProcessRequest during the exchange; it stays null if no request was
                // processed before the call returned.
                return _lastTaskResults;
            }
            catch (Exception ex)
            {
                Log.Error($"Elevated process error: {ex.GetType().Name}: {ex.Message}");
                throw;
            }
            finally
            {
                // Disposes the whole service, not just the pipe client, on success and on failure
                // alike.
                Dispose();
            }
        }
        
        /// <summary>
        /// Processes the wizard task request and executes tasks.
        /// </summary>
        /// <param name="request">The wizard pipe request.</param>
        /// <param name="taskIdentifiers">List of task identifier names to execute.</param>
        /// <returns>The wizard pipe response.</returns>
        private WizardPipeResponse ProcessRequest(WizardPipeRequest request, List<string> taskIdentifiers)
        {
            // The result is stored as well as returned so ExecuteTasksAsync can hand the same list
            // back to its caller.
            _lastTaskResults = ExecuteTasks(request.WizardData, taskIdentifiers);
            
            return new WizardPipeResponse
            {
                TaskResults = _lastTaskResults,
                HasErrors = _lastTaskResults.Any(t => t.State == TaskState.Fail)
            };
        }
        
        /// <summary>
        /// Executes wizard tasks based on the provided wizard data and task identifiers.
        /// </summary>
        /// <param name="wizardData">The wizard configuration data.</param>
        /// <param name="taskIdentifiers">List of task identifier names to execute.</param>
        /// <returns>List of task results with identified tasks.</returns>
        private List<IdentifiedWizardTaskState> ExecuteTasks(
            WizardData wizardData, 
            List<string> taskIdentifiers)
        {
            // Tasks are built in identifier order. Unknown identifiers, and identifiers whose
            // settings are null, are skipped silently.
            var tasks = new List<IWizardTask>();
            
            // Create tasks based on the provided identifiers
            foreach (var taskIdentifier in taskIdentifiers)
            {
                switch (taskIdentifier)
                {
                    case "SetComputerNameTask":
                        if (wizardData.ComputerNameSettings != null)
                            tasks.Add(new SetComputerNameTask(wizardData.ComputerNameSettings));
                        break;
                        
                    case "DateAndTimeSettingsTask":
                        if (wizardData.DateTime != null)
                            tasks.Add(new DateAndTimeSettingsTask(wizardData.DateTime));
                        break;
                        
                    case "PowerSettingsTask":
                        if (wizardData.PowerConfig != null)
                            tasks.Add(new PowerSettingsTask(wizardData.PowerConfig));
                        break;
                        
                    case "NetworkSettingsTask":
                        if (wizardData.NetworkSettingsList != null)
                        {
                            // One task per non-null network settings entry, so a single identifier
                            // can yield several tasks.
                            foreach (var networkSettings in wizardData.NetworkSettingsList.Where(s => s != null))
                            {
                                tasks.Add(new NetworkSettingsTask(networkSettings));
                            }
                        }
                        break;
                }
            }
            
            // Execute all tasks and capture results as identified tasks
            var results = new List<IdentifiedWizardTaskState>();
            // A failing task is recorded as Fail and later tasks still run; the task's own State
            // is reported when it does not throw.
            foreach (var task in tasks)
            {
                try
                {
                    task.Execute();
                    results.Add(new IdentifiedWizardTaskState
                    {
                        Title = task.Title,
                        TaskType = task.TaskType,
                        State = task.State
                    });
                }
                catch (Exception ex)
                {
                    Log.Error($"Task '{task.TaskType}' failed: {ex.Message}");
                    results.Add(new IdentifiedWizardTaskState
                    {
                        Title = task.Title,
                        TaskType = task.TaskType,
                        State = TaskState.Fail
                    });
                }
            }
            
            return results;
        }
        
        /// <summary>
        /// Disposes the pipe client.
        /// </summary>
        public void Dispose()
        {
            // Reached from both ExecuteTasksAsync's finally and any outside caller, so a second
            // call must do nothing.
            if (_disposed)
                return;
                
            _disposed = true;
            
            try
            {
                _pipeClient?.Dispose();
            }
            catch
            {
                // Ignore disposal errors
            }
        }
    }
}
