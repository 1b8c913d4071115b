/*
 * Finds the newest SCV log on disk and turns it into mismatch rows. LoadMismatchesFromLog asks
 * ScvVersionManager for the installed version and looks for the log in that version's output
 * folder first, then in every known version's folder. It then hands the log text to ScvLogParser
 * along with a version configuration that selects the parser.
 */
using ZalroRia.DataModels;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using ZalroRia.Controls;

namespace ZalroRia.Utils;

public static class ScvFileUtils
{
    internal static List<Mismatch> LoadMismatchesFromLog()
    {
        // The detected version picks both the log folder and the parser. With no detected version,
        // the version whose folder holds the found log picks the parser.
        ScvVersionConfig? scvConfig = ScvVersionManager.DetectInstalledVersion();

        string? logPath = GetLatestScvLogFile(scvConfig);

        if (!string.IsNullOrEmpty(logPath) && File.Exists(logPath))
        {
            // Used only when detection failed. It picks the first known version whose folder holds
            // this exact log path; if none matches, scvConfig stays null and the parser returns an
            // empty list.
            scvConfig ??= ScvVersionDictionary.KnownVersions.Values.FirstOrDefault(c =>
                Directory.Exists(c.OutputDirectory) &&
                new DirectoryInfo(c.OutputDirectory).GetFiles(c.LogFilePattern).Any(f => f.FullName == logPath));
            string log = File.ReadAllText(logPath);
            return ScvLogParser.ExtractMismatches(log, scvConfig);
        }

        // When there is no readable log, the method returns one row with Component "Error" and N/A
        // fields instead of an empty list.
        return
        [
            new Mismatch
            {
                Component = "Error",
                Manufacturer = "N/A",
                Model = "N/A"
            },
        ];
    }

    internal static string? GetLatestScvLogFile(ScvVersionConfig? scvConfig = null)
    {
        try
        {
            if (scvConfig != null && !string.IsNullOrEmpty(scvConfig.OutputDirectory))
            {
                string path = scvConfig.OutputDirectory;

                if (Directory.Exists(path))
                {
                    // The newest file by LastWriteTime wins; ties keep the order GetFiles
                    // returned.
                    var latestFile = new DirectoryInfo(path)
                        .GetFiles(scvConfig.LogFilePattern)
                        .OrderByDescending(f => f.LastWriteTime)
                        .ToList();

                    if (latestFile.Any())
                    {
                        return latestFile.First().FullName;
                    }
                }
            }

            // Runs when no config was given or its folder had no matching file, so the log may
            // come from another known version's folder. The first folder in dictionary order that
            // holds a match wins.
            foreach (ScvVersionConfig config in ScvVersionDictionary.KnownVersions.Values)
            {
                if (Directory.Exists(config.OutputDirectory))
                {
                    var latestFile = new DirectoryInfo(config.OutputDirectory)
                        .GetFiles(config.LogFilePattern)
                        .OrderByDescending(f => f.LastWriteTime)
                        .ToList();

                    if (latestFile.Any())
                    {
                        return latestFile.First().FullName;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            UIManager.MessageBox(
                $"Failed to locate log file: {ex.Message}",
                "Error",
                MessageBoxButton.OK,
                CustomMessageBoxWindow.MessageBoxIcon.Error);
        }

        return null;
    }
}
