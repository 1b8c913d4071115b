using System;
using ZalroRia.DataModels;
using ZalroRia.Utils;

namespace ZalroRia.Support
{
    /// <summary>
    /// The static, localized content shown on the support page
    /// 
    /// This is computed once at startup from the loaded culture and model rather than being re-derived on every page build
    /// </summary>
    public sealed class SupportPageContent
    {
        /// <summary>
        /// Only the translation is null-checked; strings are stored exactly as given, including
        /// empty values.
        /// </summary>
        public SupportPageContent(
            Translations translation,
            string title,
            string manualDescription,
            string productUrl,
            string contactUrl,
            string onlineManualUrl,
            string offlineManualPath)
        {
            ArgumentNullException.ThrowIfNull(translation);

            Translation = translation;
            Title = title;
            ManualDescription = manualDescription;
            ProductUrl = productUrl;
            ContactUrl = contactUrl;
            OnlineManualUrl = onlineManualUrl;
            OfflineManualPath = offlineManualPath;
        }

        /// <summary>
        /// The full translation set, which a page may reference for its own labels
        /// </summary>
        public Translations Translation { get; }

        /// <summary>
        /// The page title, with the device model name in the correct position for the active language
        /// </summary>
        public string Title { get; }

        /// <summary>
        /// The manual section title, with the device model name in the correct position for the active language
        /// </summary>
        public string ManualDescription { get; }

        /// <summary>
        /// Localized product page URL, built from the model's web URL and the UI culture.
        /// </summary>
        public string ProductUrl { get; }

        /// <summary>
        /// Localized vendor support contact URL.
        /// </summary>
        public string ContactUrl { get; }

        /// <summary>
        /// Localized online manual URL for this model.
        /// </summary>
        public string OnlineManualUrl { get; }

        /// <summary>
        /// Absolute path to the bundled offline manual PDF
        /// </summary>
        public string OfflineManualPath { get; }
    }
}
