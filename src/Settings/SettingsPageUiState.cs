using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalroRia.Settings
{
    /// <summary>
    /// UI state of the settings page that must outlive the page instance
    ///
    /// The expander state lives in its own singleton and survives navigating away and back
    /// </summary>
    public partial class SettingsPageUiState : ObservableObject
    {
        /// <summary>
        /// Indicator value for the re-run wizard expander
        /// </summary>
        [ObservableProperty]
        private bool _isRerunWizardExpanded;

        /// <summary>
        /// Indicator value for the automatic update expander
        /// </summary>
        [ObservableProperty]
        private bool _isAutoUpdateExpanded;

        /// <summary>
        /// Indicator value for the telemetry expander
        /// </summary>
        [ObservableProperty]
        private bool _isTelemetryExpanded;

        /// <summary>
        /// Indicator value for the switch account expander
        /// </summary>
        [ObservableProperty]
        private bool _isSwitchAccountExpanded;
    }
}
