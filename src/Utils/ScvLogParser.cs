/*
 * Counts and extracts hardware inventory mismatches from SCV log text in two layouts: a
 * tab-separated "Inventory Mismatch Summary" table, and "Checking Component:" blocks with expected
 * and detected objects. CountMismatches and ExtractMismatches do no parsing themselves; they
 * dispatch to delegates held by the version configuration. Counts split mismatches into soft ones
 * (hard drives and power supplies) and chassis ones (everything else). The parsers turn blank or
 * "Unknown" fields into "EMPTY" and log errors instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalroRia.DataModels;

namespace ZalroRia.Utils;

internal static class ScvLogParser
{
    /// <summary>
    /// Captures everything after the heading and its dash rule, up to the next run of ten or more
    /// dashes or the end of the text. Singleline lets the lazy group span lines.
    /// </summary>
    private static readonly Regex InventoryMismatchSummaryRegex = new(
        @"Inventory Mismatch Summary\s*-+\s*(.*?)(?=-{10,}|$)",
        RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// For example, "  unknown " and "" both become "EMPTY", while " Fan " becomes "Fan".
    /// </summary>
    private static string NormalizeValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "EMPTY";
        }

        string trimmed = value.Trim();
        if (string.Equals(trimmed, "Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return "EMPTY";
        }

        return trimmed;
    }

    private static bool IsSoftComponent(string componentType)
    {
        return componentType.Equals("HardDrive", StringComparison.OrdinalIgnoreCase)
               || componentType.Equals("PowerSupply", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts mismatches using version-specific configuration.
    /// </summary>
    /// <param name="logContent">The content of the SCV log file.</param>
    /// <param name="config">Version-specific configuration for this SCV version.</param>
    /// <returns>A tuple with (total count, soft component mismatches, chassis mismatches).</returns>
    internal static (int, int, int) CountMismatches(string logContent, ScvVersionConfig? config)
    {
        // The checks run in order: no config, then the match marker anywhere in the log, then
        // absence of the mismatch marker. Each gives zero counts before the version's count
        // delegate is tried, and the match marker wins even when the mismatch marker is also
        // present. A missing delegate also gives zeros.
        if (config is null)
        {
            return (0, 0, 0);
        }

        if (logContent.Contains(config.MatchIdentifier))
        {
            return (0, 0, 0);
        }

        if (!logContent.Contains(config.MismatchIdentifier))
        {
            return (0, 0, 0);
        }

        return config.CountMismatchesFunc?.Invoke(logContent) ?? (0, 0, 0);
    }

    internal static (int total, int soft, int chassis) CountMismatchesInSummary(string logContent)
    {
        int total = 0;
        int soft = 0;
        int chassis = 0;

        Match summaryMatch = InventoryMismatchSummaryRegex.Match(logContent);
        if (!summaryMatch.Success)
        {
            return (0, 0, 0);
        }

        string summaryContent = summaryMatch.Groups[1].Value;
        // Splitting on both CR and LF with empty entries removed handles either line ending.
        string[] lines = summaryContent.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

        foreach (string line in lines)
        {
            string trimmedLine = line.Trim();
            if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.Contains("Components Summary:"))
            {
                continue;
            }

            // Only tabs separate fields, and a line needs at least three, so headings and
            // space-aligned text are not counted. For example, HardDrive, X, 2 separated by tabs
            // adds one to total and soft, while Fan, Y, 1 adds one to total and chassis.
            string[] parts = trimmedLine.Split(['\t'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                continue;
            }

            total++;
            string component = parts[0].Trim();
            if (IsSoftComponent(component))
            {
                soft++;
            }
            else
            {
                chassis++;
            }
        }

        return (total, soft, chassis);
    }

    internal static (int total, int soft, int chassis) CountMismatchesInComponentBlocks(string logContent)
    {
        int total = 0;
        int soft = 0;
        int chassis = 0;

        // Each match runs from one "Checking Component:" heading and its word to the next heading
        // or the end of the text, so every block is counted once.
        MatchCollection components = Regex.Matches(
            logContent,
            @"Checking Component:\s*(?<componentType>\w+)(?<block>.*?)(?=Checking Component:|\Z)",
            RegexOptions.Singleline);

        foreach (Match component in components)
        {
            string componentType = component.Groups["componentType"].Value;
            string block = component.Groups["block"].Value;

            // Multiline makes ^ match at each line start, so a line like "Fan 2: Mismatch" counts
            // once. A PowerSupply block with two such lines adds 2 to both total and soft.
            int count = Regex.Matches(
                block,
                @"^\s*\w+\s+\d+:\s*Mismatch",
                RegexOptions.Multiline).Count;

            if (count > 0)
            {
                total += count;
                if (IsSoftComponent(componentType))
                {
                    soft += count;
                }
                else
                {
                    chassis += count;
                }
            }
        }

        return (total, soft, chassis);
    }

    internal static List<Mismatch> ExtractMismatches(string? log, ScvVersionConfig? scvConfig)
    {
        // A null config, or a config without an extract delegate, yields an empty list. A null log
        // is passed on to the delegate unchanged.
        if (scvConfig is null)
        {
            return [];
        }

        return scvConfig.ExtractMismatchesFunc?.Invoke(log) ?? [];
    }

    /// <summary>
    /// Parses SCV log format: "Inventory Mismatch Summary" with tabular data.
    /// Expected format: Component-Type TAB Model-Expect/Detect TAB Slot-Number
    /// </summary>
    internal static List<Mismatch> ParseInventoryMismatchSummary(string log)
    {
        var mismatches = new List<Mismatch>();

        try
        {
            // Extract the Inventory Mismatch Summary section
            var summaryMatch = InventoryMismatchSummaryRegex.Match(log);
            if (!summaryMatch.Success)
            {
                return mismatches;
            }

            string summaryContent = summaryMatch.Groups[1].Value;
            string[] lines = summaryContent.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

            // State tracking: "" = no section found, "Added" = parsing added section, "Removed" = parsing removed section
            string currentStatus = string.Empty;

            foreach (string line in lines)
            {
                string trimmedLine = line.Trim();

                // Status changes only on lines containing "Components Summary:"; for example,
                // "Added Components Summary:" sets Added. Added is tested first, so a heading with
                // both words counts as Added. Whitespace-only lines also land here but change
                // nothing.
                if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.Contains("Components Summary:"))
                {
                    // Check if this is a section header
                    if (trimmedLine.Contains("Added"))
                    {
                        currentStatus = "Added";
                    }
                    else if (trimmedLine.Contains("Removed"))
                    {
                        currentStatus = "Removed";
                    }

                    continue;
                }

                // Parse tab-separated values: Component-Type, Model-Expect/Detect, Slot-Number
                string[] parts = trimmedLine.Split(['\t'], StringSplitOptions.RemoveEmptyEntries);
                // Columns are component, model and slot. For example, Fan, ABC, 3 under an Added
                // heading becomes Component "Fan (3)", Manufacturer "Added" and Model "ABC". Rows
                // before any heading get Manufacturer "EMPTY" because the empty status normalizes
                // to it.
                if (parts.Length >= 3)
                {
                    string component = NormalizeValue(parts[0]);
                    string slotNumber = NormalizeValue(parts[2]);
                    string model = NormalizeValue(parts[1]);

                    Mismatch mismatch = new()
                    {
                        Component = $"{component} ({slotNumber})",
                        Manufacturer = NormalizeValue(currentStatus),
                        Model = model,
                    };

                    mismatches.Add(mismatch);
                }
            }
        }
        catch (Exception ex)
        {
            // Rows parsed before the exception are still returned.
            Log.Error($"Error parsing Inventory Mismatch Summary format: {ex.Message}");
        }

        return mismatches;
    }

    /// <summary>
    /// Parses newer SCV log format: "Checking Component:" blocks with JSON expected/detected values.
    /// Expected format contains "Expected:" and "Detected:" JSON objects.
    /// </summary>
    internal static List<Mismatch> ParseComponentBlocks(string log)
    {
        var mismatches = new List<Mismatch>();

        try
        {
            var blocks = Regex.Matches(
                log,
                @"Checking Component:\s*(?<component>\w+)(?<block>.*?)(?=Checking Component:|\Z)",
                RegexOptions.Singleline);

            foreach (Match block in blocks)
            {
                string blockContent = block.Groups["block"].Value;

                // Each match starts at a label such as "Fan 2: Mismatch" and lazily takes the
                // first Expected and Detected objects after it. Each captured object ends at its
                // first closing brace.
                var sensorMatches = Regex.Matches(
                    blockContent,
                    @"\s*(?<type>\w+\s+\d+):\s*Mismatch.*?Expected:\s*{\s*(?<expected>.*?)\s*}.*?Detected:\s*{\s*(?<detected>.*?)\s*}",
                    RegexOptions.Singleline);

                foreach (Match match in sensorMatches)
                {
                    string componentType = NormalizeValue(match.Groups["type"].Value);
                    string expected = match.Groups["expected"].Value;
                    string detected = match.Groups["detected"].Value;

                    // Requires "manufacturer" to appear before "model" inside the object; the
                    // reverse order fails to match.
                    var expectedMfgModel = Regex.Match(
                        expected,
                        "\"manufacturer\"\\s*:\\s*\"(?<manufacturer>.*?)\".*?\"model\"\\s*:\\s*\"(?<model>.*?)\"",
                        RegexOptions.Singleline);

                    var detectedMfgModel = Regex.Match(
                        detected,
                        "\"manufacturer\"\\s*:\\s*\"(?<manufacturer>.*?)\".*?\"model\"\\s*:\\s*\"(?<model>.*?)\"",
                        RegexOptions.Singleline);

                    // A sensor is skipped unless both sides yield a manufacturer and a model.
                    if (expectedMfgModel.Success && detectedMfgModel.Success)
                    {
                        string expectedManufacturer = NormalizeValue(expectedMfgModel.Groups["manufacturer"].Value);
                        string detectedManufacturer = NormalizeValue(detectedMfgModel.Groups["manufacturer"].Value);
                        string expectedModel = NormalizeValue(expectedMfgModel.Groups["model"].Value);
                        string detectedModel = NormalizeValue(detectedMfgModel.Groups["model"].Value);

                        // Component is the sensor label, not the block's component name. For
                        // example, expected manufacturer "A" and detected "" give "A → EMPTY".
                        mismatches.Add(new Mismatch
                        {
                            Component = componentType,
                            Manufacturer = $"{expectedManufacturer} → {detectedManufacturer}",
                            Model = $"{expectedModel} → {detectedModel}",
                        });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error($"Error parsing Component Blocks format: {ex.Message}");
        }

        return mismatches;
    }
}
