using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalroRia.Support
{
    /// <summary>
    /// UI state of the support page that must outlive the page instance
    ///
    /// The expander state lives in its own singleton and survives navigating away and back
    /// </summary>
    public partial class SupportPageUiState : ObservableObject
    {
        /// <summary>
        /// Indicator value for the manual expander
        /// </summary>
        [ObservableProperty]
        private bool _isManualExpanded;

        /// <summary>
        /// Indicator value for the product expander
        /// </summary>
        [ObservableProperty]
        private bool _isProductExpanded;

        /// <summary>
        /// Indicator value for the contact expander
        /// </summary>
        [ObservableProperty]
        private bool _isContactExpanded;
    }
}
