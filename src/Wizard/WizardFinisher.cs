/*
 * Builds wizard tasks from a WizardData and runs them in two groups: one in this process, one over
 * a named pipe. Tasks whose settings report no change are marked Skipped. Changed tasks that need
 * no elevation call Execute directly. The rest go to WizardPipeServerService, and the results that
 * come back are matched to the tasks by TaskType. Initialize must run before SortAndExecuteTasks,
 * because it sets the wizard data and the task list that every later step reads. After each batch
 * of state changes, OnTasksSorted passes the full task list so listeners can redraw.
 */
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.Telemetry;
using ZalroRia.PipeHandling.Security;
using ZalroRia.PipeHandling.Wizard;
using ZalroRia.Utils;
using ZalroRia.Wizard.FinishTasks;
using ZalroRia.Wizard.Interfaces;
using System.Diagnostics;
using System.Windows;

namespace ZalroRia.Wizard
{
	/// <summary>
	/// Manages wizard completion tasks, categorizing them by elevation requirements
	/// and executing them appropriately.
	/// </summary>
	/// <remarks>
	/// WizardFinisher handles the execution of wizard configuration tasks:
	/// <list type="bullet">
	/// <item>Creates task instances based on wizard data settings</item>
	/// <item>Categorizes tasks into elevated and non-elevated based on RequiresElevation property</item>
	/// <item>Executes non-elevated tasks directly in the main application process</item>
	/// <item>Delegates elevated tasks to WizardPipeServerService for Named Pipe communication</item>
	/// <item>Reports results via TaskResultsReceived event</item>
	/// </list>
	/// Uses the unified task-based architecture where each task (ThemeSettingsTask, SetComputerNameTask,
	/// PowerSettingsTask, DateAndTimeSettingsTask, NetworkSettingsTask) implements IWizardTask.
	/// </remarks>
	public class WizardFinisher
    {
        /// <summary>Delegate for task results event handler.</summary>
        public delegate void TaskResultsReceivedHandler(List<IdentifiedWizardTaskState> taskResults);
        
        private readonly Translations translation;
        private readonly ITelemetryService _telemetryService;
        private readonly IPipeAuthenticationService _authService;
        /// <summary>
        /// Assigned only by Initialize and null until then, so CheckIfContentChanged and the pipe
        /// call both depend on Initialize having run first.
        /// </summary>
        private WizardData _wizardData;
        /// <summary>
        /// The same list instance is cleared and refilled on each Initialize, so the Tasks property
        /// keeps pointing at the current set.
        /// </summary>
        private readonly List<IWizardTask> _tasks;

        /// <summary>
        /// Null until SortAndExecuteTasks assigns it; ExecuteElevatedTasksOnly reuses whatever list
        /// the last sort left here.
        /// </summary>
        public List<IWizardTask> ElevatedTasks { get; private set; }

        public IEnumerable<IWizardTask> Tasks => _tasks;

        /// <summary>
        /// Listeners always receive the whole task list, not only the tasks whose state just
        /// changed.
        /// </summary>
        public event Action<List<IWizardTask>> OnTasksSorted;
        /// <summary>
        /// The argument is true only when a returned SetComputerNameTask result is Success; every
        /// early exit and error path passes false.
        /// </summary>
        public event Action<bool> TasksCompleted;
        public event EventHandler UACDenied;
        public event TaskResultsReceivedHandler TaskResultsReceived;

        public WizardData WizardData => _wizardData;

        public WizardFinisher(ITelemetryService telemetryService, IPipeAuthenticationService authService)
        {
            _telemetryService = telemetryService;
            // A null telemetry service is accepted because both telemetry senders return early on
            // null, but a null auth service fails immediately.
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            translation = AppInfo.Translation;
            _tasks = new List<IWizardTask>();
        }

        public void Initialize(WizardData wizardData)
        {
            ArgumentNullException.ThrowIfNull(wizardData);
            _wizardData = wizardData;
            // Without the clear, a second Initialize would keep the tasks built from the previous
            // data alongside the new ones.
            _tasks.Clear();
            InitializeTasksBasedOnWizardData();
        }

        /// <summary>
        /// Creates tasks in a fixed order: theme, computer name, power, date and time, then one per
        /// network entry in list order, and later steps keep that order. For example, data with
        /// theme settings and a network list of two entries, one of them null, yields two tasks.
        /// </summary>
        private void InitializeTasksBasedOnWizardData()
        {
            if (_wizardData.ThemeSettings != null)
            {
                _tasks.Add(new ThemeSettingsTask(_wizardData.ThemeSettings));
            }

            if (_wizardData.ComputerNameSettings != null)
            {
                _tasks.Add(new SetComputerNameTask(_wizardData.ComputerNameSettings));
            }

            if (_wizardData.PowerConfig != null)
            {
                _tasks.Add(new PowerSettingsTask(_wizardData.PowerConfig));
            }

            if (_wizardData.DateTime != null)
            {
                _tasks.Add(new DateAndTimeSettingsTask(_wizardData.DateTime));
            }

            if (_wizardData.NetworkSettingsList != null)
            {
                foreach (var networkSettings in _wizardData.NetworkSettingsList)
                {
                    // Null entries in the network list are dropped, so a list of only nulls
                    // produces no network tasks.
                    if (networkSettings != null)
                    {
                        _tasks.Add(new NetworkSettingsTask(networkSettings));
                    }
                }
            }
        }

        /// <summary>
        /// Declared async void, so callers cannot await it and learn that the run has finished only
        /// through TasksCompleted or UACDenied.
        /// </summary>
        public async void SortAndExecuteTasks()
        {
            // Every task is set to Ongoing first, and skipped tasks are then overwritten with
            // Skipped; non-elevated tasks keep Ongoing unless their own Execute changes it.
            UpdateTaskStates(_tasks, TaskState.Ongoing);
            CategorizeTasks(out var elevatedTasks, out var nonElevatedTasks, out var skippedTasks);
            ElevatedTasks = elevatedTasks;
            UpdateTaskStates(skippedTasks, TaskState.Skipped);
            // Non-elevated tasks run one after another on the calling thread and finish before the
            // elevated batch starts.
            ExecuteNonElevatedTasks(nonElevatedTasks);
            await ExecuteElevatedTasks();
        }

        /// <summary>
        /// Skips categorization and goes straight to the pipe step with the ElevatedTasks from an
        /// earlier sort.
        /// </summary>
        public async void ExecuteElevatedTasksOnly()
        {
            await ExecuteElevatedTasks();
        }

        /// <summary>
        /// Unchanged tasks go to the skipped list whether or not they need elevation; changed tasks
        /// are split by RequiresElevation. Each output list keeps the order of _tasks.
        /// </summary>
        private void CategorizeTasks(
            out List<IWizardTask> elevatedTasks,
            out List<IWizardTask> nonElevatedTasks,
            out List<IWizardTask> skippedTasks)
        {
            elevatedTasks = [];
            nonElevatedTasks = [];
            skippedTasks = [];

            foreach (var task in _tasks)
            {
                if (CheckIfContentChanged(task))
                {
                    if (task.RequiresElevation)
                    {
                        elevatedTasks.Add(task);
                    }
                    else
                    {
                        nonElevatedTasks.Add(task);
                    }
                }
                else
                {
                    skippedTasks.Add(task);
                }
            }
        }

        /// <summary>
        /// Single-section tasks read the change flag from their WizardData section, while a network
        /// task reads its own flag because there can be several. Any other task type counts as
        /// unchanged and is skipped.
        /// </summary>
        public bool CheckIfContentChanged(IWizardTask task)
        {
            return task switch
            {
                ThemeSettingsTask => _wizardData.ThemeSettings.IsContentChanged,
                SetComputerNameTask => _wizardData.ComputerNameSettings.IsContentChanged,
                PowerSettingsTask => _wizardData.PowerConfig.IsContentChanged,
                DateAndTimeSettingsTask => _wizardData.DateTime.IsContentChanged,
                NetworkSettingsTask networkTask => networkTask.IsContentChanged,
                _ => false
            };
        }

        /// <summary>
        /// Raises OnTasksSorted even when the given list is empty, so callers with nothing to
        /// update still trigger a redraw.
        /// </summary>
        private void UpdateTaskStates(List<IWizardTask> tasks, TaskState state)
        {
            foreach (var task in tasks)
            {
                task.UpdateState(state);
            }
            OnTasksSorted?.Invoke(_tasks);
        }

        private static void ExecuteNonElevatedTasks(List<IWizardTask> nonElevatedTasks)
        {
            foreach (var task in nonElevatedTasks)
            {
                task.Execute();
            }
        }

        private async Task ExecuteElevatedTasks()
        {
            UpdateTaskStates(ElevatedTasks, TaskState.Ongoing);
            OnTasksSorted?.Invoke(_tasks);
            // Waits half a second after the Ongoing update before deciding whether any pipe work
            // is needed.
            await Task.Delay(500);

            // With no elevated tasks, the run ends as not successful without starting the pipe
            // server.
            if (ElevatedTasks.Count == 0)
            {
                TasksCompleted?.Invoke(false);
                return;
            }

            // Times the whole pipe round trip; the value is reported in both success and error
            // telemetry.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                var authService = _authService;
                // The using declaration disposes the service when the try block exits, whether it
                // ends normally or an exception leaves it.
                using var pipeServerService = new WizardPipeServerService(authService);
                var taskResults = await pipeServerService.ExecuteElevatedTasksAsync(
                    _wizardData,
                    ElevatedTasks,
                    CancellationToken.None);

                stopwatch.Stop();

                // Tracks which tasks already took a result, so tasks of the same type each receive
                // one.
                var updatedTasks = new HashSet<IWizardTask>();
                foreach (var result in taskResults)
                {
                    // Results are matched by the TaskType string, in order. When several tasks share
                    // a type, each result goes to the next task of that type not yet updated.
                    var task = ElevatedTasks.FirstOrDefault(t => t.TaskType == result.TaskType && !updatedTasks.Contains(t));
                    // A result with no remaining task of its type is ignored, and a task that gets
                    // no result keeps its Ongoing state. For example, two network tasks and three
                    // network results leave the third result unused.
                    if (task != null)
                    {
                        updatedTasks.Add(task);
                        task.UpdateState(result.State);
                    }
                }

                // Listeners get the raw result list, including results that matched no task.
                TaskResultsReceived?.Invoke(taskResults);

                // Allow the UI a chance to process all visual updates before the
                // TasksCompleted event transitions to the finish page
                Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);

                // The check compares TaskType against a literal string, so it depends on the pipe
                // returning that exact type name.
                var computerNameTaskResult = taskResults.Any(result =>
                    result.TaskType == "SetComputerNameTask" &&
                    result.State == TaskState.Success);
                    SendPipeCompletedTelemetry(taskResults, stopwatch.Elapsed);
                TasksCompleted?.Invoke(computerNameTaskResult);
            }
            catch (OperationCanceledException ex) when (ex.InnerException is System.ComponentModel.Win32Exception || ex.Message.Contains("UAC"))
            {
                // Reached when the cancellation wraps a Win32Exception or its message contains
                // "UAC". It is handled as a declined prompt and raises UACDenied before the tasks
                // are marked failed.
                stopwatch.Stop();
                Log.Info($"User declined UAC elevation prompt");
                SendPipeErrorTelemetry("WizardPipeUacDeclined", "UacDeclined", stopwatch.Elapsed, ex);
                UIManager.MessageBox(translation.Wizard.ActionCanceled, translation.Common.Information, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Information);
                UACDenied?.Invoke(this, EventArgs.Empty);
                MarkElevatedTasksFailed();
                TasksCompleted?.Invoke(false);
            }
            catch (OperationCanceledException ex)
            {
                // Catches every other cancellation because the filtered clause above takes the UAC
                // case first; it is reported as a timeout.
                stopwatch.Stop();
                Log.Warn($"Operation cancelled or timed out: {ex.Message}");
                SendPipeErrorTelemetry("WizardPipeTimeout", "OperationCancelled", stopwatch.Elapsed, ex);
                UIManager.MessageBox("The operation timed out. This can happen with complex network configurations. Please try again or configure settings individually.", translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Warning);
                MarkElevatedTasksFailed();
                TasksCompleted?.Invoke(false);
            }
            catch (TimeoutException ex)
            {
                stopwatch.Stop();
                Log.Error($"Timeout executing elevated tasks: {ex.Message}");
                SendPipeErrorTelemetry("WizardPipeTimeout", "Timeout", stopwatch.Elapsed, ex);
                UIManager.MessageBox("The operation timed out while waiting for elevated tasks to complete. This can happen with network configuration changes that take longer than expected. Please try again.", translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Warning);
                MarkElevatedTasksFailed();
                TasksCompleted?.Invoke(false);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Shows the exception message to the user, unlike the two timeout branches, which
                // show fixed text.
                stopwatch.Stop();
                Log.Error($"Authentication failed: {ex.Message}");
                SendPipeErrorTelemetry("WizardPipeAuthenticationFailed", "AuthenticationFailed", stopwatch.Elapsed, ex);
                UIManager.MessageBox($"Authentication failed during elevated task execution: {ex.Message}", translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                MarkElevatedTasksFailed();
                TasksCompleted?.Invoke(false);
            }
            catch (Exception ex)
            {
                // Catches any exception the branches above do not match, and uses the exception
                // type name as the telemetry error type.
                stopwatch.Stop();
                Log.Error($"Error executing elevated tasks: {ex.GetType().Name}: {ex.Message}");
                SendPipeErrorTelemetry("WizardPipeError", ex.GetType().Name, stopwatch.Elapsed, ex);
                UIManager.MessageBox($"An error occurred while executing elevated tasks: {ex.Message}", translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                MarkElevatedTasksFailed();
                TasksCompleted?.Invoke(false);
            }
        }

        /// <summary>
        /// Counts only Success and Fail, so other states fall into neither count. For example, with
        /// three results of which two are Success and one Skipped, it sends 3, 2 and 0. An elapsed
        /// time of 12.34 seconds is sent as "12.3".
        /// </summary>
        private void SendPipeCompletedTelemetry(List<IdentifiedWizardTaskState> taskResults, TimeSpan elapsed)
        {
            if (_telemetryService == null)
            {
                return;
            }

            var successCount = taskResults.Count(r => r.State == TaskState.Success);
            var failCount = taskResults.Count(r => r.State == TaskState.Fail);

            var telemetryRecord = _telemetryService.CreateTelemetryRecord(
                TelemetryCategory.Wizard,
                "WizardPipeTasksCompleted",
                properties: new TelemetryProperties
                {
                    [TelemetryProperty.PipeTaskCount] = taskResults.Count.ToString(),
                    [TelemetryProperty.PipeSuccessCount] = successCount.ToString(),
                    [TelemetryProperty.PipeFailureCount] = failCount.ToString(),
                    [TelemetryProperty.PipeElapsedTime] = elapsed.TotalSeconds.ToString("F1")
                });

            _telemetryService.SendEventOrException(telemetryRecord, flush: false, limitBypass: false);
        }

        /// <summary>
        /// Takes the task count from ElevatedTasks rather than from results, because no results
        /// exist when the pipe call throws.
        /// </summary>
        private void SendPipeErrorTelemetry(string label, string errorType, TimeSpan elapsed, Exception ex)
        {
            if (_telemetryService == null)
            {
                return;
            }

            var telemetryRecord = _telemetryService.CreateTelemetryRecord(
                TelemetryCategory.Wizard,
                label,
                properties: new TelemetryProperties
                {
                    [TelemetryProperty.PipeTaskCount] = ElevatedTasks.Count.ToString(),
                    [TelemetryProperty.PipeElapsedTime] = elapsed.TotalSeconds.ToString("F1"),
                    [TelemetryProperty.PipeErrorType] = errorType,
                    [TelemetryProperty.Message] = ex.Message
                },
                exception: ex);

            _telemetryService.SendEventOrException(telemetryRecord, flush: false, limitBypass: false);
        }

        /// <summary>
        /// Every elevated task is marked Fail, even if the pipe had already finished some of them
        /// before the error.
        /// </summary>
        private void MarkElevatedTasksFailed()
        {
            foreach (var task in ElevatedTasks)
            {
                task.UpdateState(TaskState.Fail);
            }
        }
    }
}
