/*
 * Reads the OEMStringArray that WMI reports for the computer and derives facts from it.
 * ExtractOemString joins the array with spaces, and its result feeds IdentifyModelFromOemString,
 * which matches it against the model map. It also feeds ExtractMacAddressFromOemStrings, which
 * finds a "MAC[...]" entry and passes its contents through NormalizeMac. Failures give an empty
 * string or null instead of an exception. The one exception is a WMI error in ExtractOemString,
 * which also shows an error message box.
 */
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using System;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace ZalroRia.Utils;

public static class SystemInfoUtils
{
    /// <summary>
    /// The translation table is read once, when the class is first used, and supplies the message
    /// box title.
    /// </summary>
    private static readonly Translations translation = AppInfo.Translation;

    /// <summary>
    /// Extracts the OEMStringArray from Win32_ComputerSystem via WMI.
    /// </summary>
    public static string ExtractOemString()
    {
        try
        {
            // Only the first returned object is read. If the array is null, the result is an empty
            // string.
            var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT OEMStringArray FROM Win32_ComputerSystem");
            foreach (ManagementBaseObject queryObj in searcher.Get())
            {
                if (queryObj is ManagementObject managementObj)
                {
                    var oemStrings = (string[])managementObj["OEMStringArray"];
                    if (oemStrings == null)
                    {
                        return String.Empty;
                    }

                    return String.Join(" ", oemStrings);
                }
            }
        }
        catch (ManagementException ex)
        {
            // Only ManagementException is handled here. It shows a message box and falls through
            // to an empty result, while other exceptions reach the caller.
            UIManager.MessageBox($"An error occurred while querying for WMI data: {ex.Message}",
                                   translation.Common.Error,
                                   System.Windows.MessageBoxButton.OK,
                                   CustomMessageBoxWindow.MessageBoxIcon.Error);
        }
        return String.Empty;
    }

    public static ModelProperties? IdentifyModelFromOemString(string? extractedOemString)
    {
        if (string.IsNullOrWhiteSpace(extractedOemString))
        {
            return null;
        }

        foreach (var item in ModelDictionary.modelMap)
        {
            // A key must stand alone, bounded by the start or end of the string, whitespace, a
            // comma or a bracket. A key "S10" therefore matches "MODEL[S10]" but not "S100". The
            // first matching entry in the map's order wins.
            var pattern = @"(?:^|[\s\[,])" + Regex.Escape(item.Key) + @"(?:$|[\s\],])";
            if (Regex.IsMatch(extractedOemString, pattern))
            {
                return item.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Extracts the MAC address from the OEMStringArray.
    /// </summary>
    public static string ExtractMacAddressFromOemStrings()
    {
        try
        {
            var oemString = ExtractOemString();
            if (String.IsNullOrEmpty(oemString))
            {
                return String.Empty;
            }

            // Splitting on both space and \x01 covers entries that are separated either way inside
            // the joined string.
            var entries = oemString.Split(new[] { ' ', '\x01' });

            foreach (var entry in entries)
            {
                if (!String.IsNullOrEmpty(entry) && entry.StartsWith("MAC[", StringComparison.OrdinalIgnoreCase))
                {
                    // Takes the text between the first '[' and the next ']'.
                    // "MAC[00-11-22-33-44-55]" yields "00-11-22-33-44-55", and an empty "MAC[]" is
                    // skipped.
                    var startIndex = entry.IndexOf('[') + 1;
                    var endIndex = entry.IndexOf(']', startIndex);

                    if (endIndex > startIndex)
                    {
                        var macAddressRaw = entry.Substring(startIndex, endIndex - startIndex);
                        return NormalizeMac(macAddressRaw);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error($"An error occurred while extracting MAC address: {ex.Message}");
        }

        return String.Empty;
    }

    /// <summary>
    /// Normalizes a MAC address: strip separators and upper-case it.
    /// </summary>
    public static string NormalizeMac(string macAddress)
    {
        if (String.IsNullOrEmpty(macAddress))
        {
            return String.Empty;
        }

        // Keeps only hex digits, whatever separators are used. "aa:bb:cc:dd:ee:ff" becomes
        // "AABBCCDDEEFF", and any count other than 12 is logged and returns an empty string.
        var hexPattern = new Regex("[0-9A-Fa-f]");
        var normalizedMac = String.Concat(
            from Match match in hexPattern.Matches(macAddress)
            select match.Value);

        if (normalizedMac.Length != 12)
        {
            Log.Error($"Invalid MAC address length: {normalizedMac.Length} for input '{macAddress}'. Expected 12 hexadecimal digits.");
            return String.Empty;
        }

        return normalizedMac.ToUpper();
    }
}
