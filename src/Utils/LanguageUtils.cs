using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;

namespace ZalroRia.Utils
{
    /// <summary>
    /// Utility class for handling language translations.
    /// </summary>
    public static class LanguageUtils
    {
        /// <summary>
        /// Gets the two-letter language code (ISO 639-1) of the current system language.
        /// </summary>
        public static string Language { get; private set; }

        /// <summary>
        /// Gets the full locale of the current system language define by RFC 4646.
        /// </summary>
        public static string Locale { get; private set; }


        /// <summary>
        /// List of supported languages for the application.
        /// </summary>
        public static readonly string[] SupportedLanguages = { "en", "es", "fr", "it", "de", "ja" };

        /// <summary>
        /// Loads the translation file for the current system language.
        /// </summary>
        /// <typeparam name="T">The type of the translation object.</typeparam>
        /// <param name="basePath">The base directory path where translation files are stored.</param>
        /// <returns>An instance of the translation object.</returns>
        public static T LoadTranslation<T>(string basePath) where T : new()
        {
            // This uses CurrentCulture (formatting culture), while GetCurrentLanguage uses
            // CurrentUICulture, and the two can differ.
            var culture = CultureInfo.CurrentCulture;

            // These properties stay null until this runs. Example: culture "de-AT" gives Language
            // "de" and Locale "de-at".
            Language = culture.TwoLetterISOLanguageName.ToLower();
            Locale = culture.Name.ToLower();

            var path = Path.Combine(basePath, Language + ".json");

            // Any language without a file falls back to en.json, with no check against
            // SupportedLanguages. If en.json is also missing, File.ReadAllText throws.
            if (!File.Exists(path))
            {
                // Fall back to English
                path = Path.Combine(basePath, "en.json");
            }

            var jsonContent = File.ReadAllText(path);
            var translation = JsonConvert.DeserializeObject<T>(jsonContent);

            // An empty file or the JSON literal null deserialises to null, which is replaced here
            // by a default instance.
            return translation ?? new T();
        }

        /// <summary>
        /// Returns the current language, defaulting to English if not supported.
        /// </summary>
        /// <returns>
        /// A supported language code as a string (e.g., "es"). 
        /// Defaults to "en" if the current UI culture is unavailable or unsupported.
        /// </returns>
        /// <param name="SupportedLanguages">String array of languages that are supported.</param>
        public static string GetCurrentLanguage(string[] SupportedLanguages)
        {
            var culture = CultureInfo.CurrentUICulture;
            if (culture == null)
                return "en";

            var language = culture.TwoLetterISOLanguageName.ToLower();
            // The match is exact and case-sensitive against lower-case entries. Example: "pt-BR"
            // gives "pt", which is not listed, so the result is "en".
            if (Array.IndexOf(SupportedLanguages, language) == -1)
                language = "en"; // fallback to English

            return language;
        }
    }
}
