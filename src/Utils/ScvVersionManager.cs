/*
 * Detects the installed SCV version once and caches the result process-wide. Detection reads the
 * executable's product version and looks it up in ScvVersionDictionary. The outcome, including a
 * failed detection, stays cached until ClearCache resets it. A lock with a second check keeps
 * concurrent first calls from detecting twice.
 */
using System;
using System.Diagnostics;
using System.IO;
using ZalroRia.DataModels;

namespace ZalroRia.Utils;

public static class ScvVersionManager
{
    private static ScvVersionConfig? _cachedConfig;
    /// <summary>
    /// Kept separate from _cachedConfig so that a null result still counts as detected and is not
    /// retried.
    /// </summary>
    private static bool _versionDetected = false;
    private static readonly object _lock = new();

    internal static string GetScvExePath()
    {
        return ScvPaths.ScvExePath;
    }

    internal static string GetScvBasePath()
    {
        return ScvPaths.ScvBasePath;
    }

    /// <summary>
    /// debugInfo is filled only by the call that performs detection. Calls served from the cache
    /// get null, even if detection failed.
    /// </summary>
    internal static ScvVersionConfig? DetectInstalledVersion(out string? debugInfo)
    {
        debugInfo = null;

        if (_versionDetected)
        {
            return _cachedConfig;
        }

        lock (_lock)
        {
            if (_versionDetected)
            {
                return _cachedConfig;
            }

            (ScvVersionConfig? config, string? debug) = DetectVersion();
            _cachedConfig = config;
            debugInfo = debug;
            _versionDetected = true;

            return _cachedConfig;
        }
    }

    internal static ScvVersionConfig? DetectInstalledVersion()
    {
        return DetectInstalledVersion(out _);
    }

    internal static void ClearCache()
    {
        lock (_lock)
        {
            _cachedConfig = null;
            _versionDetected = false;
        }
    }

    private static (ScvVersionConfig?, string?) DetectVersion()
    {
        if (!File.Exists(ScvPaths.ScvExePath))
        {
            return (null, "SCV not installed (scv.exe not found)");
        }

        try
        {
            var fileInfo = FileVersionInfo.GetVersionInfo(ScvPaths.ScvExePath);
            string? version = fileInfo.ProductVersion;
            long fileSize = new FileInfo(ScvPaths.ScvExePath).Length;

            if (string.IsNullOrEmpty(version))
            {
                return (null, $"Unable to read version from scv.exe (File size: {fileSize} bytes)");
            }

            // The lookup needs an exact ProductVersion match. Any other version returns a null
            // config, with the version and file size as debug text.
            if (ScvVersionDictionary.KnownVersions.TryGetValue(version, out var config))
            {
                return (config, null);
            }

            return (null, $"Version: {version}, File size: {fileSize} bytes");
        }
        catch (Exception ex)
        {
            return (null, $"Error reading scv.exe: {ex.Message}");
        }
    }
}
