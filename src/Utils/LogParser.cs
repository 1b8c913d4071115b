/*
 * Turns a log into a list of Mismatch records. The text is first normalized by replacing the whole
 * word Unknown with EMPTY, then cut into blocks that each start at a Checking Component: header.
 * Each block is scanned for mismatch entries, and each entry whose Expected and Detected braces
 * both hold quoted manufacturer and model fields yields one record pairing the two sides.
 */
namespace ZalroRia.Utils;

using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Mismatch
{
    public string? Component { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
}

public static class LogParser
{
    public static string ConvertUnknownToEmpty(string? log)
    {
        // Null or empty input comes back unchanged, so a null log returns null.
        if (string.IsNullOrEmpty(log)) return log;
        return Regex.Replace(log,
            @"\bUnknown\b",
            "EMPTY",
            RegexOptions.IgnoreCase);
    }
    public static List<Mismatch> ExtractMismatches(string? log)
    {
        // Convert first!
        log = ConvertUnknownToEmpty(log) ?? string.Empty;

        var results = new List<Mismatch>();

        // The lazy block stops at the next header or the end of text, and Singleline lets it span
        // newlines.
        string componentPattern = @"Checking Component:\s*(?<component>\w+)(?<block>.*?)(?=Checking Component:|\Z)";
        var componentRegex = new Regex(componentPattern, RegexOptions.Singleline);

        // The type group is a word, whitespace and a number, such as Disk 2.
        string mismatchPattern =
            @"\s*(?<type>\w+\s+\d+):\s*Mismatch.*?Expected:\s*{\s*(?<expected>.*?)\s*}.*?Detected:\s*{\s*(?<detected>.*?)\s*}";
        var mismatchRegex = new Regex(mismatchPattern, RegexOptions.Singleline);

        string mfgModelPattern = @"""manufacturer""\s*:\s*""(?<manufacturer>.*?)"".*?""model""\s*:\s*""(?<model>.*?)""";
        var mfgModelRegex = new Regex(mfgModelPattern, RegexOptions.Singleline);

        foreach (Match compMatch in componentRegex.Matches(log)) {
            string componentName = compMatch.Groups["component"].Value;
            string block = compMatch.Groups["block"].Value;

            foreach (Match m in mismatchRegex.Matches(block)) {
                string type = m.Groups["type"].Value.Trim();

                string expected = m.Groups["expected"].Value;
                string detected = m.Groups["detected"].Value;

                Match expMatch = mfgModelRegex.Match(expected);
                Match detMatch = mfgModelRegex.Match(detected);

                // An entry is skipped when either side lacks the manufacturer and model fields.
                if (expMatch.Success && detMatch.Success) {
                    string expMfg = expMatch.Groups["manufacturer"].Value.Trim();
                    string detMfg = detMatch.Groups["manufacturer"].Value.Trim();

                    string expModel = expMatch.Groups["model"].Value.Trim();
                    string detModel = detMatch.Groups["model"].Value.Trim();

                    results.Add(new Mismatch {
                        Component = type,
                        Manufacturer = $"{expMfg} → {detMfg}",
                        Model = $"{expModel} → {detModel}"
                    });
                }
            }
        }

        return results;
    }
}
