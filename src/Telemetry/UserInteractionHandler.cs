using Telvonex.UI.Telemetry;
using Telvonex.Telemetry;
using ZalroRia.Telemetry.Service;
using ZalroRia.Utils;
using System;

namespace ZalroRia.Telemetry
{
    /// <summary>
    /// Turns UI interaction events into telemetry records and restarts queue processing when
    /// connectivity returns while records are pending.
    /// </summary>
    public class UserInteractionHandler : IUserInteractionHandler
    {
        private readonly ITelemetryRecordManager _recordManager;
        private readonly Lazy<ITelemetryProcessing> _processing;
        private readonly INetworkConnectivityService _connectivityService;


        // State
        public bool IsInternetAvailable { get; private set; }

        public UserInteractionHandler(
            ITelemetryRecordManager recordManager,
            Lazy<ITelemetryProcessing> processing,
            INetworkConnectivityService connectivityService)
        {
            _recordManager = recordManager ?? throw new ArgumentNullException(nameof(recordManager));
            _processing = processing ?? throw new ArgumentNullException(nameof(processing));
            _connectivityService = connectivityService ?? throw new ArgumentNullException(nameof(connectivityService));
        }

        /// <summary>
        /// Attach Telemetry for UI interactions to capture user interactions within the application, making it easier to monitor usage patterns and troubleshoot issues.
        /// </summary>
        public void AttachHandleUserInteraction()
        {
            // The event is static, so the subscription keeps this handler reachable until Detach
            // is called. Attaching twice records every interaction twice.
            UserInteractionTelemetry.InteractionTriggered += HandleUserInteraction;
        }

        /// <summary>
        /// Detach Telemetry for UI interactions
        /// </summary>
        public void DetachHandleUserInteraction()
        {
            UserInteractionTelemetry.InteractionTriggered -= HandleUserInteraction;
        }


        /// <summary>
        /// Starts monitoring for internet availability changes.
        /// </summary>
        public void StartMonitoringInternetAvailability()
        {
            _connectivityService.InternetAvailabilityChanged += NetworkAvailabilityChanged;
            // Subscribing before reading the current state means a change after the read is still
            // delivered.
            IsInternetAvailable = _connectivityService.IsInternetAvailable;
            Log.Info("Initial internet: " + (IsInternetAvailable ? "Available" : "Unavailable"));
        }

        /// <summary>
        /// Stop monitoring for internet availability changes
        /// </summary>
        public void StopMonitoringInternetAvailability()
        {
            _connectivityService.InternetAvailabilityChanged -= NetworkAvailabilityChanged;
        }

        /// <summary>
        /// Updates the internet connectivity status and triggers queue processing if internet is restored.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="isAvailable">Indicates if internet is available.</param>
        private void NetworkAvailabilityChanged(object sender, bool isAvailable)
        {
            IsInternetAvailable = isAvailable;
            Log.Info("Internet availability changed: " + (isAvailable ? "Available" : "Unavailable"));
            // If internet is available and there are pending telemetry records, trigger queue processing
            if (isAvailable && _recordManager.HasPendingTelemetry)
            {
                Log.Debug("Internet restored. Initiating immediate queue processing.");
                // Starts a new processing run each time connectivity returns with records pending.
                // The returned task replaces whatever ProcessingTask held. This runs on the thread
                // that raised the event.
                _processing.Value.ProcessingTask = _processing.Value.ProcessQueueAsync();
            }
        }

        /// <summary>
        /// Captures a UI interaction event.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">UI interaction event arguments.</param>
        private void HandleUserInteraction(object sender, UserInteractionEventArgs e)
        {
            PageView(e.TelemetryName, e.TelemetrySource, e.TelemetryType, e.ActionType.ToString(), e.ExtraValue);
        }


        /// <summary>
        /// Logs user interactions with the application's UI.
        /// </summary>
        private void PageView(string name, string source, string type, string action, string value = null)
        {
            // An interaction with any blank part is dropped without a record. Only value may be
            // null or empty.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(source) ||
                string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(action))
            {
                return;
            }

            var properties = new TelemetryProperties
            {
                { TelemetryProperty.UiElementAction, action },
                { TelemetryProperty.UiElementName, name },
                { TelemetryProperty.UiElementType, type },
                { TelemetryProperty.UiElementSource, source },
                { TelemetryProperty.UiElementValue, TelemetrySanitizer.Sanitize(value) }
            };

            // For action "Click", name "saveButton", type "Button" and source "MainWindow", the
            // join gives "Click saveButton Button MainWindow". Splitting gives "Click save Button
            // Button Main Window", and capitalizing gives "Click save button button main window".
            string eventName = StringUtils.Capitalize(
                StringUtils.SplitCamelCase(
                    StringUtils.RemoveUnderscoreNames($"{action} {name} {type} {source}")
                )
            ).Trim();

            var record = _recordManager.CreateTelemetryRecord(TelemetryCategory.UserInteraction, eventName, properties);
            _recordManager.SetTelemetryRecord(record, false);
        }

    }

    public static class StringUtils // For Telemetry only
    {
        /// <summary>
        /// Capitalizes the first letter of the given word and makes the rest lowercase.
        /// </summary>
        /// <param name="word">The word to capitalize.</param>
        /// <returns>The capitalized word, or the original word if null or empty.</returns>
        public static string Capitalize(string word)
        {
            if (string.IsNullOrEmpty(word))
                return word;

            // Everything after the first character is lowercased, so "Main Window" becomes "Main
            // window".
            return char.ToUpperInvariant(word[0]) + word.Substring(1).ToLowerInvariant();
        }

        /// <summary>
        /// Splits camel case words by inserting a space between lowercase and uppercase letters.
        /// </summary>
        /// <param name="word">The word to split.</param>
        /// <returns>The word split into separate words by spaces.</returns>
        public static string SplitCamelCase(string word)
        {
            // Only an ASCII lowercase letter directly followed by an ASCII uppercase letter is
            // split. "HTTPServer" stays whole, and "a1B" is not split. A null word throws.
            return CamelCaseRegex.Replace(word, "$1 $2");
        }

        public static string RemoveUnderscoreNames(string word)
        {
            // Only an underscore standing alone between spaces is removed, as when one part of the
            // name is "_". "save_button" is left unchanged.
            return word.Replace(" _ ", " ");
        }

        // Precompile regex for better performance
        private static readonly System.Text.RegularExpressions.Regex CamelCaseRegex =
            new System.Text.RegularExpressions.Regex(@"([a-z])([A-Z])", System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
