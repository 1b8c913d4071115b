using System;
using System.Globalization;
using System.IO;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Utils;

namespace ZalroRia.Support
{
    /// <summary>
    /// Builds the static support-page content from the loaded culture and model
    ///
    /// The title and manual heading place the model name differently depending on the language
    /// </summary>
    public static class SupportPageContentFactory
    {
        public static SupportPageContent Create(
            Translations translation,
            string modelName,
            string webUrl,
            string language,
            CultureInfo uiCulture,
            string projectPath)
        {
            ArgumentNullException.ThrowIfNull(translation);
            ArgumentNullException.ThrowIfNull(uiCulture);

            // Japanese puts the model name in front of the heading, other languages after it
            string title = language == "ja"
                ? modelName + translation.SupportPage.Title
                : translation.SupportPage.Title + modelName;

            string manualDescription = language == "ja"
                ? modelName + translation.SupportPage.ManualText
                : translation.SupportPage.ManualText + modelName;

            return new SupportPageContent(
                translation,
                title,
                manualDescription,
                LocalizationUtils.GenerateProductPageUrl(webUrl, LocalizationUtils.ProductPageSupportedLocales, uiCulture),
                LocalizationUtils.GenerateWebUrl(
                    "https://www.vendor.example/",
                    "support",
                    LocalizationUtils.SupportPageSupportedLocales,
                    uiCulture),
                LocalizationUtils.GenerateWebUrl(
                    "https://help.vendor.example/",
                    webUrl,
                    LocalizationUtils.OnlineManualSupportedLocales,
                    uiCulture),
                Path.Combine(projectPath, "Manuals", webUrl + ".pdf"));
        }
    }
}
