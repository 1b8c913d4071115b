using System;
using System.Collections.Generic;

namespace ZalroRia.SwitchUtils
{
    /// <summary>
    /// Provides localized time unit formatting for the Telvonex switch lockout countdown.
    /// </summary>
    public class TimeUnitsLocalization
    {
        // Maps language code → (dayOne, dayMany, hourUnit, minuteUnit, secondUnit)
        // dayMany may be null when the language has no distinct plural form.
        private static readonly Dictionary<string, (string DayOne, string? DayMany, string HourUnit, string MinuteUnit, string SecondUnit)>
            TimeTranslations = new()
            {
                { "en", ("Day", "Days",     "h",   "min", "sec") },
                { "fr", ("Jour", "Jours",   "h",   "min", "s")   },
                { "it", ("Giorno", "Giorni", "h",  "min", "sec") },
                { "de", ("Tag", "Tage",     "Std.", "Min.", "Sek.") },
                { "es", ("Día", "Días",     "h",   "min", "s")   },
                { "ja", ("日", null,        "時間", "分",   "秒") },
                { "ru", ("д", null,         "ч",   "мин", "сек") },
            };

        /// <summary>
        /// Formats an uptime <see cref="TimeSpan"/> into a fully localized string such as
        /// "1 Day 2 h 35 min". Falls back to English if the language is not supported.
        /// </summary>
        public string FormatAndLocalizeUptime(TimeSpan timeSpan, string language)
        {
            // Language codes are matched exactly and case-sensitively, so "EN" or "en-US" fall
            // back to English.
            if (!TimeTranslations.TryGetValue(language, out var info))
            {
                info = TimeTranslations["en"];
            }

            // Days appear only when non-zero; languages with no plural form (DayMany null) always
            // use DayOne.
            string? daysPart = timeSpan.Days > 0
                ? $"{timeSpan.Days} {(timeSpan.Days == 1 || info.DayMany == null ? info.DayOne : info.DayMany)}"
                : null;

            // Seconds are left out, and hours and minutes are always shown, even at zero: 1 day 0
            // h 5 min gives "1 Day 0 h 5 min".
            var parts = new[]
            {
                daysPart,
                $"{timeSpan.Hours} {info.HourUnit}",
                $"{timeSpan.Minutes} {info.MinuteUnit}",
            };

            // Only the null days part is dropped here; the hour and minute parts are never empty.
            return string.Join(" ", System.Linq.Enumerable.Where(parts, p => !string.IsNullOrEmpty(p)));
        }

        /// <summary>
        /// Formats a lockout interval (in seconds) as a localized "X min Y sec" string.
        /// </summary>
        public string GetLocalizedLockoutMessage(int totalSeconds, string language)
        {
            // Unknown language codes fall back to English, as in FormatAndLocalizeUptime.
            if (!TimeTranslations.TryGetValue(language, out var info))
            {
                info = TimeTranslations["en"];
            }

            // Only the Minutes and Seconds components are used, so whole hours are dropped: 3725
            // seconds gives "2 min 5 sec".
            var span = TimeSpan.FromSeconds(totalSeconds);
            string minuteLabel = $"{span.Minutes} {info.MinuteUnit}";
            string secondLabel = $"{span.Seconds} {info.SecondUnit}";
            return $"{minuteLabel} {secondLabel}";
        }
    }
}
