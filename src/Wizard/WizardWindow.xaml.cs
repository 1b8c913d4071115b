using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.PipeHandling.Security;
using ZalroRia.Telemetry;
using ZalroRia.Utils;
using ZalroRia.Wizard.Interfaces;
using ZalroRia.Wizard.Pages;
using System.Windows.Navigation;
using static ZalroRia.Controls.CustomMessageBoxWindow;

namespace ZalroRia.Wizard
{
    /// <summary>
    /// Main window for the wizard. Controls wizard navigation and provides
    /// the main interface for configuration.
    /// </summary>
    public partial class WizardWindow : Window
    {
        private readonly Translations translation;

        /// <summary>
        /// Controller for managing wizard page navigation.
        /// </summary>
        private readonly WizardController _controller;

        /// <summary>
        /// Current state of the wizard.
        /// </summary>
        private WizardState _currentState;

        /// <summary>
        /// Handles settings application from the wizard.
        /// </summary>
        private WizardFinisher _finisher;

        /// <summary>
        /// Flag set if the system requires a reboot at the end of the wizard.
        /// </summary>
        private bool _requiresReboot;

        /// <summary>
        /// Indicates whether the wizard is retrying execution of elevated tasks after a UAC-denied rejection.
        /// </summary>
        private bool _isRetryDueToUACDenied;

        /// <summary>
        /// Tracks whether the user denied UAC permission prompts during wizard execution.
        /// </summary>
        private bool _uacWasDenied;

        /// <summary>
        /// Ensures the telemetry record for wizard task completion is sent only once per wizard run.
        /// </summary>
        private bool _telemetrySent;

        private readonly ITelemetryService _telemetryService;
        private readonly IServiceProvider _serviceProvider;
        private readonly IThemeManager _themeManager;

        // The flag indicating whether the inputs are valid
        private bool _areInputsValid = true;

        /// <summary>
        /// Indicates whether all inputs on the current page are valid.
        /// </summary>
        public bool AreInputsValid
        {
            get => _areInputsValid;
            set
            {
                _areInputsValid = value;
                UpdateButtonState(); // Recompute button states
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WizardWindow"/> class.
        /// </summary>
        public WizardWindow(ITelemetryService telemetryService, IServiceProvider serviceProvider, IThemeManager themeManager)
        {
            // Translations are captured before InitializeComponent because button captions and
            // bindings read from this field.
            translation = AppInfo.Translation; // Ensure translations are loaded before InitializeComponent() and UI bindings

            InitializeComponent();

            _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _themeManager = themeManager ?? throw new ArgumentNullException(nameof(themeManager));


            // This check runs before the controller and pages are built.
            NvrModel.VerifyModelAndShowMessage();

            // Initialize the controller and assign it to the DataContext
            DataContext = _controller = new WizardController();

            // Update progress bar to include the summary page in total steps
            MyProgressBar.TotalProgressBarSteps = _controller.TotalSteps;

            UpdateWizardBackground(_themeManager.CurrentAppTheme);
            _themeManager.AppThemeChanged += OnAppThemeChanged;


            // UpdateWizardPage runs before the button states are set. _currentState defaults to
            // FirstPage (0), so UpdateUIBasedOnState shows the first-page layout.
            UpdateWizardPage();
            UpdateUIBasedOnState(); // Ensure buttons are updated at startup

            // Update button content to reflect translations
            CancelButton.Content = translation.Common.Cancel;
            ForwardButton.Content = translation.Common.Next;

            BackButton.Content = translation.Common.Back;

            // Back navigation is done by the wizard's own buttons, not by the frame journal.
            CommonUtils.RemoveBackEntry(ContentFrame); // Disable back navigation in the frame
        }

        /// <summary>
        /// Updates the UI elements (buttons) based on the current WizardState.
        /// </summary>
        private void UpdateUIBasedOnState()
        {
            // Both navigation buttons start collapsed, so any state that does not set them leaves
            // them hidden. Cancel is not reset here and keeps its previous visibility.
            BackButton.Visibility = Visibility.Collapsed;
            ForwardButton.Visibility = Visibility.Collapsed;

            switch (_currentState)
            {
                case WizardState.FirstPage:
                    // Hide Previous, show Next
                    MyProgressBar.Visibility = Visibility.Visible;
                    BackButton.Visibility = Visibility.Collapsed;
                    ForwardButton.Visibility = Visibility.Visible;         
                    ForwardButton.Content = translation.Common.Next;
                    break;

                case WizardState.MiddlePages:
                    // Show Previous, Cancel, and Next buttons
                    MyProgressBar.Visibility = Visibility.Visible;
                    BackButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    ForwardButton.Visibility = Visibility.Visible;
                    ForwardButton.Content = translation.Common.Next;
                    break;

                case WizardState.LastPage:
                    // Show Previous, Cancel, and Next buttons and change to "Go to Summary".
                    MyProgressBar.Visibility = Visibility.Visible;
                    BackButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    ForwardButton.Visibility = Visibility.Visible;
                    ForwardButton.Content = translation.Wizard.ToSummary;
                    break;

                case WizardState.SummaryPage:

                    MyProgressBar.Visibility = Visibility.Collapsed;
                    // Previous and Cancel should be available
                    BackButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;

                    ForwardButton.Visibility = Visibility.Visible;
                    ForwardButton.Content = translation.Wizard.ApplySettings;
                    break;

                case WizardState.ReadyToStartApp:

                    // Restrict navigation
                    MyProgressBar.Visibility = Visibility.Collapsed;
                    BackButton.Visibility = Visibility.Collapsed;
                    CancelButton.Visibility = Visibility.Collapsed;
                    ForwardButton.Visibility = Visibility.Visible;
                    // Forward stays disabled until OnTasksCompleted enables it, so the app cannot
                    // be started while tasks are still running.
                    ForwardButton.IsEnabled = false;
                    ForwardButton.Content = translation.Wizard.StartApp;
                    break;

                case WizardState.RetryApplySettings:
                    BackButton.Visibility = Visibility.Visible;
                    BackButton.Content = translation.Common.Retry;

                    // Remove the click event of "Previous" and assign "Retry"
                    BackButton.Click -= PreviousButton_Click;
                    BackButton.Click += RetryApplySettings_Click;

                    // Ensure UI consistency
                    ForwardButton.Visibility = Visibility.Visible;
                    ForwardButton.Content = translation.Wizard.StartApp; // Still show "Start App"
                    ForwardButton.IsEnabled = true;
                    break;

            }
        }

        /// <summary>
        /// Navigates to the next page in the wizard sequence.
        /// </summary>
        private void NavigateForwardInWizard()
        {
            var nextPage = _controller.GetNextPage();
            if (nextPage != null)
            {
                NavigateToPage(nextPage);
                // The state is chosen after navigation so that reaching the last page before the
                // summary shows the "to summary" caption.
                _currentState = _controller.IsLastPageBeforeSummary ? WizardState.LastPage : WizardState.MiddlePages;
                UpdateWizardPage();
            }
        }

        /// <summary>
        /// Updates the wizard page and subscribes to input validity events if applicable.
        /// </summary>
        private void UpdateWizardPage()
        {
            // Unsubscribe from the previous page
            if (ContentFrame.Content is IValidatablePage previousPage)
            {
                // The handler is detached from the old page so that a page no longer shown cannot
                // toggle the Forward button.
                previousPage.InputValidityChanged -= OnInputValidityChanged;
            }

            // Navigate to the current page
            var currentPage = _controller.GetCurrentPage() as IValidatablePage;
            NavigateToPage(currentPage);

            // Subscribe to the new page
            if (currentPage != null)
            {
                currentPage.InputValidityChanged += OnInputValidityChanged;
                // Forward starts out matching the new page's current validity instead of keeping
                // the previous page's value.
                ForwardButton.IsEnabled = currentPage.AreInputsValid; // Set initial button state
            }

            // Update progress bar
            MyProgressBar.UpdateProgress(_controller.CurrentStep);
        }

        /// <summary>
        /// Prepares the summary page for the wizard. Collects all user inputs
        /// and dynamically generates tasks for execution.
        /// </summary>
        private void PrepareSummaryPage()
        {
            var wizardData = _controller.CurrentWizardData;
            // This cast assumes the controller's last page is always a WizardSummaryPage; any
            // other type throws InvalidCastException.
            var summaryPage = (WizardSummaryPage)_controller.GetLastPage();

            // Initialize finisher and load tasks
            if (_finisher == null) // Ensure it's only set once
            {
                _finisher = new WizardFinisher(_telemetryService, _serviceProvider.GetRequiredService<IPipeAuthenticationService>());
                _finisher.TaskResultsReceived += summaryPage.HandleTaskResultsReceived;
                _finisher.OnTasksSorted += summaryPage.UpdateUIWithSortedTasks;
                _finisher.TasksCompleted += OnTasksCompleted;
            }

            _finisher.Initialize(wizardData);

            summaryPage.LoadTasks(_finisher.Tasks); // Pass tasks to the page

            // Navigate and update UI
            NavigateToPage(summaryPage);
            _currentState = WizardState.SummaryPage;

            // Clean up event handlers and update the button logic
            ForwardButton.Click -= ForwardButton_Click;
            ForwardButton.Click += ApplySettings_Click;
        }

        /// <summary>
        /// Handles the click event for the "Next" button in the wizard.
        /// </summary>
        private void ForwardButton_Click(object sender, RoutedEventArgs e)
        {
            // Commit data if the current page supports it
            if (ContentFrame.Content is IDataCommitter committer)
            {
                // The current page's inputs are committed before moving on, so the summary sees
                // the latest values.
                committer.CommitData();
            }

            // Proceed to the next page or prepare the summary page
            if (!_controller.IsLastPageBeforeSummary)
            {
                NavigateForwardInWizard();
            }
            else
            {
                PrepareSummaryPage();
            }

            UpdateUIBasedOnState();
        }

        /// <summary>
        /// Handles the click event for the "Previous" button in the wizard.
        /// </summary>
        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            // Leaving the summary has to undo the Forward rewiring done in PrepareSummaryPage
            // before the normal navigation runs.
            if (_currentState == WizardState.SummaryPage)
            {
                // Navigate back to the last page before the summary
                var lastPageBeforeSummary = _controller.GetLastPageBeforeSummary();
                NavigateToPage(lastPageBeforeSummary);

                // Update the state
                _currentState = _controller.IsLastPageBeforeSummary ? WizardState.LastPage : WizardState.MiddlePages;

                // Refresh the wizard page and progress bar
                UpdateWizardPage();

                // Update event handlers
                ForwardButton.Click -= ApplySettings_Click;
                ForwardButton.Click += ForwardButton_Click;

                UpdateUIBasedOnState();

                return;
            }

            // Navigate to the previous page in the wizard
            var previousPage = _controller.GetPreviousPage();
            if (previousPage != null)
            {
                NavigateToPage(previousPage);
                _currentState = _controller.IsFirstPage ? WizardState.FirstPage : WizardState.MiddlePages;
                UpdateWizardPage();
            }

            UpdateUIBasedOnState();
        }

        /// <summary>
        /// Handles the click event for the "Apply Settings" button.
        /// </summary>
        private void ApplySettings_Click(object sender, RoutedEventArgs e)
        {
            // Subscribe to the UAC Denied event BEFORE executing tasks
            _finisher.UACDenied += Finisher_UACDenied;

            _currentState = WizardState.ReadyToStartApp;
            UpdateUIBasedOnState(); // Update UI to reflect restricted state

            CommonUtils.UpdateWizardFlag(true);

            // A retry reruns only the elevated tasks. The tasks that already ran in the first pass
            // are not executed a second time.
            if (_isRetryDueToUACDenied)
            {
                // Only execute elevated tasks again if the retry is due to a UAC denial
                _finisher.ExecuteElevatedTasksOnly();
                _isRetryDueToUACDenied = false;  // Reset flag
            }
            else
            {
                // First execution: run everything normally
                _finisher.SortAndExecuteTasks();
            }

            // After tasks start, the next Forward click opens the main app. OnTasksCompleted
            // enables the button again, because ReadyToStartApp disables it.
            ForwardButton.Click -= ApplySettings_Click;
            ForwardButton.Click += StartMainApp_Click;
        }

        /// <summary>
        /// Handles the click event for the "Start App" button.
        /// </summary>
        private async void StartMainApp_Click(object sender, RoutedEventArgs e)
        {
            // When a reboot is needed, the reboot prompt decides whether to reboot or open the
            // main app instead.
            if (_requiresReboot)
            {
                ShowRebootPopup();
                return;
            }

            // The wizard is hidden before the main window is resolved. The short delay lets the
            // hide render before the main window is created and shown.
            Hide();
            await Task.Delay(50);
            var mainAppWindow = _serviceProvider.GetRequiredService<MainAppWindow>();

            // MainWindow is reassigned before this window closes, so the application keeps a main
            // window once the wizard is gone.
            Application.Current.MainWindow = mainAppWindow;

            mainAppWindow.Show();
            Close();
        }

        /// <summary>
        /// Handles the click event for the "Cancel" button.
        /// </summary>

        private async void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Apply blur effect to the window
            wizardGrid.Effect = new BlurEffect { Radius = 10 };

            if (UIManager.MessageBox(translation.Wizard.SkipWizardMessage, translation.Wizard.SkipWizardHeader, MessageBoxButton.YesNo, MessageBoxIcon.Question) == MessageBoxResult.Yes)
            {
                TelemetryRecord record = _telemetryService.CreateTelemetryRecord(TelemetryCategory.Wizard, "WizardCanceled");
                // This event is not flushed, unlike the completion event, which is sent with flush
                // true.
                _telemetryService.SendEventOrException(record, flush: false, limitBypass: false);

                Hide();
                await Task.Delay(50);
                 
                // The wizard flag is also set on cancel, so a skipped wizard counts the same as a
                // finished one.
                CommonUtils.UpdateWizardFlag(true);

                var mainAppWindow = _serviceProvider.GetRequiredService<MainAppWindow>();

                Application.Current.MainWindow = mainAppWindow;

                mainAppWindow.Show();
                Close();
            }
            else
            {
                wizardGrid.Effect = null;
                // Wizard continues
            }
        }

        /// <summary>
        /// Handles the click event for the "Retry Apply Settings" button shown after a UAC denial.
        /// </summary>
        private void RetryApplySettings_Click(object sender, RoutedEventArgs e)
        {
            // Every handler that a previous attempt may have attached is removed first.
            // ApplySettings_Click attaches UACDenied and StartMainApp_Click again, so without this
            // step both would fire more than once.
            CleanupEventHandlersBeforeRetry(); // Call helper function

            _isRetryDueToUACDenied = true;
            // OnTasksCompleted skips telemetry while _uacWasDenied is true, so the flag has to be
            // cleared before the retry completes.
            _uacWasDenied = false; // Reset denial flag so telemetry can be sent for successful results
            _currentState = WizardState.SummaryPage;
            UpdateUIBasedOnState(); // Update UI to reflect normal state

            // Reattach the event handlers for another execution attempt
            ApplySettings_Click(sender, e); // Re-run sorting and execution
        }

        /// <summary>
        /// Cleans up all event handlers before retrying execution after a UAC denial.
        /// </summary>
        private void CleanupEventHandlersBeforeRetry()
        {
            // Remove all possible event subscriptions to prevent multiple subscriptions
            _finisher.UACDenied -= Finisher_UACDenied;
            BackButton.Click -= RetryApplySettings_Click;
            ForwardButton.Click -= StartMainApp_Click;
            ForwardButton.Click -= ApplySettings_Click; // Ensure only one attach
        }

        /// <summary>
        /// Handles the event when the user denies a UAC prompt. Stores the state and updates the button text.
        /// </summary>
        private void Finisher_UACDenied(object sender, EventArgs e)
        {
            _uacWasDenied = true;
            // The denial may be raised off the UI thread, so state and button changes are
            // marshalled onto the dispatcher. Dispatcher.Invoke blocks the caller until the UI
            // update has run.
            Dispatcher.Invoke(() =>
            {
                _currentState = WizardState.RetryApplySettings;
                UpdateUIBasedOnState();
            });
        }

        /// <summary>
        /// Navigates to the specified page.
        /// </summary>
        private void NavigateToPage(object nextPage)
        {
            ContentFrame.Navigate(nextPage);
        }

        /// <summary>
        /// Handles changes in the input validity of the current page.
        /// </summary>
        private void OnInputValidityChanged(object sender, EventArgs e)
        {
            if (sender is IValidatablePage page)
            {
                // Directly set the state; the property's setter handles updates
                AreInputsValid = page.AreInputsValid;
            }
        }

        /// <summary>
        /// Handles the completion of all tasks.
        /// </summary>
        private void OnTasksCompleted(bool requiresReboot)
        {
            _requiresReboot = requiresReboot;
            ForwardButton.IsEnabled = true;

            // Send telemetry for changed wizard tasks, but only if it hasn't been sent before
            // and if UAC was NOT denied before tasks were completed (if UAC was denied, we don't have good information yet).
            if (!_telemetrySent && !_uacWasDenied)
            {
                ReportChangedWizardTasksTelemetry(true);
                _telemetrySent = true; // Prevent re-sending this event
            }
        }

        /// <summary>
        /// Only tasks whose content differs (per CheckIfContentChanged) add properties. If nothing
        /// changed, no event is sent at all.
        /// </summary>
        private void ReportChangedWizardTasksTelemetry(bool flush=false)
        {
            // Retrieve tasks that have changed
            var changedTasks = _finisher.Tasks.Where(task => _finisher.CheckIfContentChanged(task)).ToList();
            if (!changedTasks.Any())
            {
                return; // No changes → no telemetry sent
            }

            // Build telemetry properties based on changed wizard tasks
            var properties = new TelemetryProperties();
            foreach (var task in changedTasks)
            {
                switch (task)
                {
                    case Wizard.FinishTasks.ThemeSettingsTask:
                        properties[TelemetryProperty.CurrentTheme] = _finisher.WizardData.ThemeSettings.CurrentTheme.ToString();
                        break;

                    case Wizard.FinishTasks.SetComputerNameTask:
                        properties[TelemetryProperty.ComputerNameChanged] = true.ToString();
                        break;

                    case Wizard.FinishTasks.PowerSettingsTask:
                        properties[TelemetryProperty.PowerNeverSleep] = _finisher.WizardData.PowerConfig.NeverSleep.ToString();
                        properties[TelemetryProperty.PowerNeverTurnOffDisplay] = _finisher.WizardData.PowerConfig.NeverTurnOffDisplay.ToString();
                        break;

                    case Wizard.FinishTasks.DateAndTimeSettingsTask:
                        properties[TelemetryProperty.TimeSettingMode] = _finisher.WizardData.DateTime.TimeMode.ToString();
                        break;

                    // The network values come from the task itself. The other cases read them from
                    // _finisher.WizardData.
                    case Wizard.FinishTasks.NetworkSettingsTask networkTask:
                        properties[TelemetryProperty.NetworkTitle] = networkTask.Title;
                        properties[TelemetryProperty.NetworkIsDhcpEnabled] = networkTask.IsDhcpEnabled.ToString();
                        properties[TelemetryProperty.NetworkIsDnsAuto] = networkTask.IsDnsAuto.ToString();
                        break;
                }
            }

            // Send telemetry
            TelemetryRecord record = _telemetryService.CreateTelemetryRecord(TelemetryCategory.Wizard, "WizardFinished", properties);
            _telemetryService.SendEventOrException(record, flush, limitBypass: false);
        }

        /// <summary>
        /// Updates the state of the buttons based on the input state.
        /// </summary>
        private void UpdateButtonState()
        {
            // The forward button simply mirrors validity, which can also re-enable it in states
            // that disabled it.
            ForwardButton.IsEnabled = _areInputsValid;
        }

        private async void ShowRebootPopup()
        {
            // Apply blur effect to the window
            wizardGrid.Effect = new BlurEffect { Radius = 10 };

            if (UIManager.MessageBox(translation.Wizard.RebootMessage, translation.Wizard.Reboot, MessageBoxButton.YesNo, MessageBoxIcon.Information, true) == MessageBoxResult.Yes)
            {
                wizardGrid.Effect = null;
                // Flush telemetry before the machine reboots so events are not lost
                try
                {
                    if (_telemetryService != null)
                    {
                        // The wait for flush is capped at 3 seconds so that a slow or hung
                        // telemetry flush cannot block the reboot. WhenAny does not cancel the
                        // flush; it only stops waiting for it.
                        await Task.WhenAny(_telemetryService.FlushAsync(), Task.Delay(TimeSpan.FromSeconds(3)));
                    }
                }
                catch (Exception ex)
                {
                    // A failed flush is logged and ignored so the reboot still goes ahead.
                    Log.Warn("Flush before reboot failed: " + ex.Message);
                }

                CommonUtils.RebootComputer();
                // The window closes right after the reboot is requested. The main app is not
                // opened on this path.
                Close();
            }
            else
            {
                wizardGrid.Effect = null;
                var mainAppWindow = _serviceProvider.GetRequiredService<MainAppWindow>();
                Application.Current.MainWindow = mainAppWindow;
                mainAppWindow.Show();
                Close();
            }
        }

        private void OnAppThemeChanged(object sender, AppTheme theme)
        {
            UpdateWizardBackground(theme);
        }

        private void UpdateWizardBackground(AppTheme theme)
        {
            // Any theme other than Light uses the dark background.
            string imageUri = theme == AppTheme.Light
                ? "\\Pictures\\3840x2160_4k_light.png"
                : "\\Pictures\\3840x2160_4k_dark.png";

            // The image path is resolved against this window's base URI.
            WizardBackground.ImageSource = new BitmapImage(new Uri(BaseUriHelper.GetBaseUri(this), imageUri));
        }
        protected override void OnClosed(EventArgs e)
        {
            // The handler is detached because the theme manager can outlive this window; otherwise
            // it would keep the window alive and update a closed one.
            _themeManager.AppThemeChanged -= OnAppThemeChanged;
            // Other code can read this property to tell which window closed last.
            Application.Current.Properties["ClosedWindowName"] = "WizardWindow";
            base.OnClosed(e);
        }

        /// <summary>
        /// States of the wizard navigation.
        /// </summary>
        public enum WizardState
        {
            FirstPage = 0,
            MiddlePages = 1,
            LastPage = 2,
            SummaryPage = 3,
            ReadyToStartApp = 4,
            RetryApplySettings = 5,
        }
    }
}
