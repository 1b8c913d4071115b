using System;
using System.Text.RegularExpressions;

namespace ZalroRia.Telemetry.Service
{
    /// <summary>
    /// Makes free text safe to send as telemetry: what identifies the user or the machine is masked.
    /// </summary>
    public static class TelemetrySanitizer
    {
        private const string UserMask = "<user>";
        private const string MachineMask = "<machine>";
        private const string EmailMask = "<email>";

        // The folder after Users\ (or /home/) in a profile path names the user, whoever it is.
        private static readonly Regex ProfilePath = new(@"(?<=\b(?:Users|Documents and Settings)[\\/]+|/home/)[^\\/:*?""<>|\r\n]+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex Email = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the text with profile user names, the current user, domain and machine names
        /// and e-mail addresses masked; null gives an empty string.
        /// </summary>
        public static string Sanitize(string? text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            string result = Email.Replace(text, EmailMask);
            result = ProfilePath.Replace(result, UserMask);
            result = MaskWord(result, Environment.UserName, UserMask);
            result = MaskWord(result, Environment.UserDomainName, MachineMask);
            result = MaskWord(result, Environment.MachineName, MachineMask);
            return result;
        }

        /// <summary>
        /// The short description recorded as the crash type: the exception's type name, followed by
        /// the inner exception's type name when there is one.
        /// </summary>
        public static string ExceptionSummary(Exception ex)
        {
            ArgumentNullException.ThrowIfNull(ex);
            return ex.InnerException == null
                ? ex.GetType().Name
                : $"{ex.GetType().Name} ({ex.InnerException.GetType().Name})";
        }

        private static string MaskWord(string text, string? word, string mask)
        {
            // Very short names would mask ordinary words, so they are left alone.
            if (string.IsNullOrWhiteSpace(word) || word.Length < 3)
                return text;
            return Regex.Replace(text, $@"(?<![A-Za-z0-9]){Regex.Escape(word)}(?![A-Za-z0-9])", mask,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
