using System.Globalization;

namespace ZalroRia.Utils
{
    /// <summary>
    /// Provides utilities for localization, including locale resolution and URL generation helpers.
    /// </summary>
    public static class LocalizationUtils
    {
        /// <summary>
        /// Parametrised list of product-page locales.
        /// </summary>
        public static readonly string[] ProductPageSupportedLocales =
        {
            // Existing globally supported locales
            "en-us", "en-gb", "es-es", "fr-fr", "it-it", "de-de", "ru-ru", "ja-jp", "ko-kr", "zh-cn",

            // African
            "en-ke", "en-za",

            // American
            "en-ae", "en-ca", "fr-ca", "es-mx", "es-ar", "pt-br", "es-cl", "es-co",

            // Asian
            "en-hk", "en-in", "en-id", "en-my", "en-ph", "en-sg", "en-vn",

            // Australian
            "en-au", "en-nz",

            // European
            "de-at", "en-be", "fr-be", "pl-pl", "de-ch", "fr-ch", "it-ch"
        };

        /// <summary>
        /// List of locales which are currently supported on support pages.
        /// </summary>
        public static readonly string[] SupportPageSupportedLocales =
        {
            // Existing globally supported locales
            "en-us", "en-gb", "es-es", "fr-fr", "it-it", "de-de", "pt-pt", "ru-ru", "ja-jp", "ko-kr", "zh-cn", "zh-tw",

            // African
            "en-ke", "en-za",

            // American
            "en-ae", "en-ca", "fr-ca", "es-mx", "es-ar", "pt-br", "es-cl", "es-co",

            // Asian
            "en-hk", "en-in", "en-id", "en-my", "en-ph", "en-sg", "th-th", "en-vn",

            // Australian
            "en-au", "en-nz",

            // European
            "de-at", "en-be", "fr-be", "cs-cz", "fi-fi", "nl-nl", "pl-pl", "ro-ro", "de-ch", "fr-ch", "it-ch", "sv-se", "tr-tr"
        };

        /// <summary>
        /// List of locales for which online manuals are supported.
        /// </summary>
        public static readonly string[] OnlineManualSupportedLocales =
        {
            "en-us", "es-es", "fr-fr", "it-it", "de-de", "ja-jp", "ko-kr", "cs-cz"
        };

        /// <summary>
        /// Returns the current system UI culture as a supported locale.
        /// Example: "en-us", "es-es", or "de-de".
        /// </summary>
        /// <returns>
        /// A supported locale code as a string (e.g., "es-es"). 
        /// Returns an empty string if the system culture is unavailable or unsupported.
        /// </returns>
        public static string GetCurrentLocale(string[] SupportedLocales)
        {
            // Returns "" when neither the culture's own locale nor its "lang-lang" fallback is in
            // the list.
            return GetLocale(CultureInfo.CurrentUICulture, SupportedLocales);
        }

        /// <summary>
        /// Returns the normalized locale code for a given culture, validated against a supported list.
        /// </summary>
        /// <param name="culture">The culture to normalize (null returns an empty string).</param>
        /// <param name="SupportedLocales">String array of locales that are supported.</param>
        public static string GetLocale(CultureInfo culture, string[] SupportedLocales)
        {
            if (culture == null)
                return "";

            // Entries are lower-case, so the name is lowered before matching. Example: "fr-CA"
            // becomes "fr-ca".
            var locale = culture.Name.ToLower();
            if (System.Array.IndexOf(SupportedLocales, locale) == -1)
            {

                // Fallback example: "de-LU" is not listed, so "de-de" is tried and used. "en-IE"
                // tries "en-en", which is not listed, giving "". Neutral or three-part names such
                // as "fr" or "zh-Hant-TW", and the invariant culture's empty name, all give "".
                var parts = locale.Split('-');
                if (parts.Length == 2)
                {
                    var lang = parts[0];
                    var localeFallback = lang + "-" + lang;
                    if (System.Array.IndexOf(SupportedLocales, localeFallback) != -1)
                        locale = localeFallback;
                    else
                        locale = "";
                }
                else
                {
                    locale = "";
                }
            }
            return locale;
        }

        /// <summary>
        /// Generates a product page URL using the current system locale.
        /// </summary>
        /// <param name="webUrl">URL to the page on the product/platform web site.</param>
        /// <param name="supportedLocales">String array of locales that are supported.</param>
        /// <returns>Absolute URL as String.</returns>
        public static string GenerateProductPageUrl(string webUrl, string[] supportedLocales)
        {
            return GenerateProductPageUrl(webUrl, supportedLocales, CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// Generates a product page URL for a specific culture.
        /// </summary>
        /// <param name="webUrl">URL to the page on the product/platform web site.</param>
        /// <param name="supportedLocales">String array of locales that are supported.</param>
        /// <param name="culture">The culture to resolve the locale from.</param>
        public static string GenerateProductPageUrl(string webUrl, string[] supportedLocales, CultureInfo culture)
        {
            var locale = GetLocale(culture, supportedLocales);
            // The host is fixed. webUrl is resolved against ".../{locale}/products/", or
            // ".../products/" when no locale matches.
            var baseUrl = "https://www.northwind.example/";
            if (!string.IsNullOrEmpty(locale))
                baseUrl += locale + "/";

            baseUrl += "products/";

            // The trailing slash makes a relative webUrl append as a path segment. Example:
            // "recorder/setup" becomes ".../de-de/products/recorder/setup". A webUrl starting with
            // "/" replaces the whole path, dropping both the locale and "products/". An absolute
            // webUrl ignores the base altogether.
            var baseUri = new System.Uri(baseUrl);
            var urlUri = new System.Uri(baseUri, webUrl);
            var url = urlUri.AbsoluteUri;

            return url;
        }

        /// <summary>
        /// Generates a web URL using the current system UI culture and locale-specific path handling.
        /// Appends the locale code to the base URL and resolves the final URL using a new base URI.
        /// Returns the absolute URL as a string.
        /// </summary>
        /// <returns> Absolute URL as string </returns>
        /// <param name="baseUrl">Base URL of web site.</param>
        /// <param name="endUrl">URL of the specific page on the web site.</param>
        /// <param name="supportedLocales">String array of locales that are supported.</param>
        public static string GenerateWebUrl(string baseUrl, string endUrl, string[] supportedLocales)
        {
            return GenerateWebUrl(baseUrl, endUrl, supportedLocales, CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// Generates a web URL using the supplied culture, works as above.
        /// </summary>
        /// <param name="baseUrl">Base URL of web site.</param>
        /// <param name="endUrl">URL of the specific page on the web site.</param>
        /// <param name="supportedLocales">String array of locales that are supported.</param>
        /// <param name="culture">culture to use.</param>
        public static string GenerateWebUrl(string baseUrl, string endUrl, string[] supportedLocales, CultureInfo culture)
        {
            var locale = GetLocale(culture, supportedLocales);
            // baseUrl needs a trailing slash for the locale to form its own segment. Otherwise
            // "site/help" becomes "site/helpen-us/".
            if (!string.IsNullOrEmpty(locale))
                baseUrl += locale + "/";

            // baseUrl must be absolute, or the Uri constructor throws UriFormatException.
            var baseUri = new System.Uri(baseUrl);
            var urlUri = new System.Uri(baseUri, endUrl);
            var url = urlUri.AbsoluteUri;

            return url;
        }
    }
}
