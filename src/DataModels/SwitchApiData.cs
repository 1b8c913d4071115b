/*
 * Models for switch version and download-link data and for the known SCV builds. SwitchVersionInfo
 * and FirmwareDownloadLinkInfo map lowercase JSON keys onto properties through JsonProperty.
 * ScvVersionConfig is an immutable per-version record that also carries the two parser delegates
 * turning log text into counts and Mismatch items. ScvVersionDictionary builds the fixed table of
 * these records once, at type initialization, keyed by version string.
 */
namespace ZalroRia.DataModels;
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

public class SwitchVersionInfo {
    /// <summary>
    /// Id is a non-nullable int, so a missing id key deserializes as 0 rather than null.
    /// </summary>
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("version")]
    public string? Version { get; set; }

    [JsonProperty("path")]
    public string? Path { get; set; }

    [JsonProperty("hash")]
    public string? Hash { get; set; }

    [JsonProperty("releaseNotesPath")]
    public string? ReleaseNotesPath { get; set; }
}

/// <summary>
/// Wraps a single value under the JSON key link; a response without that key leaves Link null.
/// </summary>
public class FirmwareDownloadLinkInfo {
    [JsonProperty("link")]
    public string? Link { get; set; }
}

/// <summary>
/// Every member is required and init-only. An object initializer that omits any member fails to
/// compile, and no member changes after construction.
/// </summary>
public sealed class ScvVersionConfig {
    /// <summary>SCV version number (e.g., "2.6.0.46")</summary>
    public required string Version { get; init; }

    /// <summary>Expected file size in bytes for integrity verification</summary>
    public required long ExpectedFileSize { get; init; }

    /// <summary>Expected SHA512 hash for integrity verification</summary>
    public required string ExpectedSha512Hash { get; init; }

    /// <summary>Whether the executable is digitally signed</summary>
    public required bool IsDigitallySigned { get; init; }

    /// <summary>Command-line arguments to run validation</summary>
    public required string CommandArguments { get; init; }

    /// <summary>Output directory containing log files</summary>
    public required string OutputDirectory { get; init; }

    /// <summary>Pattern to identify log files in OutputDirectory</summary>
    public required string LogFilePattern { get; init; }

    /// <summary>Log format type for parsing routing</summary>
    public required ScvLogFormat LogFormat { get; init; }

    /// <summary>Text that identifies a "Match" in log files</summary>
    public required string MatchIdentifier { get; init; }

    /// <summary>Text that identifies a "Mismatch" in log files</summary>
    public required string MismatchIdentifier { get; init; }

    /// <summary>Function to count mismatches in log content</summary>
    public required Func<string, (int Mismatches, int Skipped, int Total)> CountMismatchesFunc { get; init; }

    /// <summary>Function to extract mismatch details from log content</summary>
    public required Func<string, List<Mismatch>> ExtractMismatchesFunc { get; init; }
}

/// <summary>
/// Three required texts per mismatched component, returned in lists by a config's
/// ExtractMismatchesFunc.
/// </summary>
public sealed class Mismatch {
    public required string Component { get; init; }
    public required string Manufacturer { get; init; }
    public required string Model { get; init; }
}

public static class ScvVersionDictionary {
    public static readonly Dictionary<string, ScvVersionConfig> KnownVersions;

    static ScvVersionDictionary() {
        // The base path is read once, on first use of the type, and copied into every entry's
        // arguments and output directory. A later change to ScvPaths.ScvBasePath does not reach
        // these entries.
        var scvBasePath = Utils.ScvPaths.ScvBasePath;
        KnownVersions = new Dictionary<string, ScvVersionConfig>
        {
            ["1.91.0.308"] = new ScvVersionConfig {
                Version = "1.91.0.308",
                ExpectedFileSize = 11_556_568,
                ExpectedSha512Hash = "2DAF07C226694CB40847702485B818E1FA77E82305F5C502A6EECACFAA5FF7497D98D533F07008926EEE960AC3F4E5BF052057739FCBE4268DE4A0E9EE1F865E",
                IsDigitallySigned = true,
                CommandArguments = $"validateSystemInventory -d \"{scvBasePath}\"",
                OutputDirectory = Path.Combine(scvBasePath, "scvapp", "logs"),
                LogFilePattern = "SCVLog_*.log",
                LogFormat = ScvLogFormat.Scv1_91_0,
                MatchIdentifier = "Validating System Inventory: Match",
                MismatchIdentifier = "Validating System Inventory: Mismatch",
                CountMismatchesFunc = Utils.ScvLogParser.CountMismatchesInComponentBlocks,
                ExtractMismatchesFunc = Utils.ScvLogParser.ParseComponentBlocks,
            },
            ["2.6.0.46"] = new ScvVersionConfig {
                Version = "2.6.0.46",
                ExpectedFileSize = 8_308_224,
                ExpectedSha512Hash = "D9E569A8E7AF34E6DC4C7E064175BDD950C17366BCE909CA1E8672D9C4BA849215EE6149735B3B237BAF1D95A629446EF3B7559F5F0FB16ADA751B5708A69B8E",
                IsDigitallySigned = false,
                CommandArguments = $"validateSystemInventory -d \"{scvBasePath}\"",
                OutputDirectory = Path.Combine(scvBasePath, "scvapp", "out"),
                LogFilePattern = "SCV_CommandExecutionReport_*.txt",
                LogFormat = ScvLogFormat.Scv2_6_0,
                MatchIdentifier = "Comparsion Result b/w SCV Certificate(s) inventory against current system inventory : Match",
                MismatchIdentifier = "Comparsion Result b/w SCV Certificate(s) inventory against current system inventory : Mismatch",
                CountMismatchesFunc = Utils.ScvLogParser.CountMismatchesInSummary,
                ExtractMismatchesFunc = Utils.ScvLogParser.ParseInventoryMismatchSummary,
            },
        };
    }
}
