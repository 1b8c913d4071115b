/*
 * Reads and writes registry values under HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE, using a fixed
 * per-user key when no path is given. Most methods catch every exception, show an error dialog and
 * fall back to the caller's default. The OrThrow pair lets exceptions propagate, and
 * DeleteCurrentUserValue only logs at debug level. Booleans are stored as DWORD 1 or 0 and read
 * back as nonzero-is-true.
 */
using System;
using System.Security;
using System.Windows;
using static ZalroRia.Configuration.AppInfo;
using ZalroRia.Controls;
using Microsoft.Win32;

namespace ZalroRia.Utils;

public class RegistryUtils
{
    /// <summary>
    /// Per-user subkey that the two DWORD bool readers and WriteCurrentUserDwordOrThrow always use,
    /// and that the other per-user methods fall back to when their path argument is missing.
    /// </summary>
    public static readonly string BaseCurrentUserPath = @"SOFTWARE\NorroVo\ZalroRia";

    // Read string value from HKEY_LOCAL_MACHINE
    public static string GetLocalMachineString(string keyName, string defaultValue, string registryPath)
    {
        try
        {
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                // A missing key or a missing value yields defaultValue. Any other stored kind is
                // turned into text with ToString, so a DWORD 5 comes back as "5".
                return key?.GetValue(keyName, defaultValue)?.ToString() ?? defaultValue;
            }
        }
        catch (SecurityException ex)
        {
            // Permission failures get their own message naming the key, and other errors are
            // reported below. Both paths end at the default.
            UIManager.MessageBox(
                $"Error: Insufficient permissions to access the registry key '{registryPath}'. {ex.Message}",
                Translation.Common.Error,
                MessageBoxButton.OK,
                CustomMessageBoxWindow.MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            UIManager.MessageBox(
                $"Error: An unexpected error occurred while reading the registry value '{keyName}' from key '{registryPath}'. {ex.Message}",
                Translation.Common.Error,
                MessageBoxButton.OK,
                CustomMessageBoxWindow.MessageBoxIcon.Error);
        }

        return defaultValue;
    }

    public static string? GetCurrentUserString(string keyName, string? defaultValue = null, string? registryPath = null)
    {
        // A null or empty path falls back to the base key. A whitespace-only path is used as
        // given, unlike the setters and DeleteCurrentUserValue, which also treat whitespace as
        // missing.
        string path = string.IsNullOrEmpty(registryPath)
            ? BaseCurrentUserPath
            : registryPath;
        try
        {
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(path))
            {
                return key?.GetValue(keyName, defaultValue)?.ToString() ?? defaultValue;
            }
        }
        catch (Exception ex)
        {
            UIManager.MessageBox(
                "An error occurred while reading string value from registry: " + ex.Message,
                Translation.Common.Error,
                MessageBoxButton.OK,
                CustomMessageBoxWindow.MessageBoxIcon.Error);
        }

        return defaultValue;
    }

    public static int GetCurrentUserInteger(string keyName, int defaultValue = 0, string? registryPath = null)
    {
        try
        {
            // Only null falls back to the base key here; an empty or blank path is passed to
            // OpenSubKey as is.
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(registryPath ?? BaseCurrentUserPath))
            {
                object? value = key?.GetValue(keyName, defaultValue);
                // Only values that come back as int, that is REG_DWORD, are accepted. A string
                // such as "5" or a QWORD yields defaultValue.
                return value is int intValue ? intValue : defaultValue;
            }
        }
        catch (Exception ex)
        {
            UIManager.MessageBox(
                "Could not read integer value from registry: " + ex.Message,
                Translation.Common.Error,
                MessageBoxButton.OK,
                CustomMessageBoxWindow.MessageBoxIcon.Error);
        }

        return defaultValue;
    }

    public static bool GetCurrentUserDword(string keyName, bool defaultValue = false)
    {
        try
        {
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(BaseCurrentUserPath))
            {
                // The default is passed as 1 or 0 so that a missing value still arrives as an int.
                // For example, defaultValue true with no stored value gives 1, hence true.
                object? value = key?.GetValue(keyName, defaultValue ? 1 : 0);
                return value is int intValue ? intValue != 0 : defaultValue;
            }
        }
        catch (Exception ex)
        {
            UIManager.MessageBox("Could not read value from registry: " + ex.Message,
                Translation.Common.Error,
                MessageBoxButton.OK,
                CustomMessageBoxWindow.MessageBoxIcon.Error);
        }

        return defaultValue;
    }

    /// <summary>
    /// Reads HKCU DWORD. Returns <paramref name="defaultValue" /> when the value is missing. Throws on registry I/O failure (e.g. corrupt hive).
    /// </summary>
    public static bool ReadCurrentUserDwordOrThrow(string keyName, bool defaultValue)
    {
        // A missing key leaves key null, so value is null and falls through to defaultValue just
        // as a missing value does. This is the same lookup as GetCurrentUserDword, without its
        // error dialog.
        using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(BaseCurrentUserPath))
        {
            object? value = key?.GetValue(keyName, defaultValue ? 1 : 0);
            return value is int intValue ? intValue != 0 : defaultValue;
        }
    }

    public static void WriteCurrentUserDwordOrThrow(string keyName, bool value)
    {
        // CreateSubKey opens the key for writing and creates any missing part of the path. A null
        // result is turned into an exception, so the caller always learns the write did not
        // happen.
        using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(BaseCurrentUserPath, true)
                   ?? throw new InvalidOperationException("Registry key could not be opened."))
        {
            key.SetValue(keyName, value ? 1 : 0, RegistryValueKind.DWord);
        }
    }

    public static void SetCurrentUserDword(string keyName, bool value, string? registryPath = null)
    {
        string path = string.IsNullOrWhiteSpace(registryPath)
            ? BaseCurrentUserPath
            : registryPath;

        try
        {
            // CreateSubKey creates the path if it is absent. A null key skips the write without
            // any message.
            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(path, true))
            {
                key?.SetValue(keyName, value ? 1 : 0, RegistryValueKind.DWord);
            }
        }
        catch (Exception ex)
        {
            UIManager.MessageBox(
                "Could not write DWORD value to registry: " + ex.Message,
                Translation.Common.Error,
                MessageBoxButton.OK,
                CustomMessageBoxWindow.MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Writes the int unchanged as a DWORD. GetCurrentUserInteger reads it back as is, while the
    /// bool readers treat any nonzero value as true.
    /// </summary>
    public static void SetCurrentUserDword(string keyName, int value, string? registryPath = null)
    {
        string path = string.IsNullOrWhiteSpace(registryPath)
            ? BaseCurrentUserPath
            : registryPath;

        try
        {
            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(path, true))
            {
                key?.SetValue(keyName, value, RegistryValueKind.DWord);
            }
        }
        catch (Exception ex)
        {
            UIManager.MessageBox(
                "Could not write DWORD value to registry: " + ex.Message,
                Translation.Common.Error,
                MessageBoxButton.OK,
                CustomMessageBoxWindow.MessageBoxIcon.Error);
        }
    }

    public static void SetCurrentUserString(string keyName, string value, string? registryPath = null)
    {
        string path = string.IsNullOrWhiteSpace(registryPath)
            ? BaseCurrentUserPath
            : registryPath;

        try
        {
            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(path, true))
            {
                key?.SetValue(keyName, value, RegistryValueKind.String);
            }
        }
        catch (Exception ex)
        {
            UIManager.MessageBox(
                "Could not write string value to registry: " + ex.Message,
                Translation.Common.Error,
                MessageBoxButton.OK,
                CustomMessageBoxWindow.MessageBoxIcon.Error);
        }
    }

    public static void DeleteCurrentUserValue(string keyName, string? registryPath = null)
    {
        string path = string.IsNullOrWhiteSpace(registryPath)
            ? BaseCurrentUserPath
            : registryPath;

        try
        {
            // Opens with write access through OpenSubKey rather than CreateSubKey, so deleting
            // never creates the key. A missing key or value makes this a no-op.
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(path, true))
            {
                if (key?.GetValue(keyName) != null)
                {
                    key.DeleteValue(keyName, throwOnMissingValue: false);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug($"Could not delete registry value '{keyName}': {ex.Message}");
        }
    }
}
