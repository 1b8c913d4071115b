/*
 * Looks up one per-user DWORD under the Personalize key and maps it to a theme. Every failure,
 * including an exception while opening the key, ends in null; exceptions are also logged as a
 * warning.
 */
using System;
using Microsoft.Win32;

namespace ZalroRia.Utils;

/// <summary>
/// Reads Windows AppsUseLightTheme from HKCU. Returns null if the value is missing or invalid.
/// </summary>
public sealed class RegistryWindowsThemeReader : IWindowsThemeReader
{
    private const string KeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string ValueName = "AppsUseLightTheme";

    /// <inheritdoc />
    public WindowsTheme? TryGetAppsTheme()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
            object? raw = key?.GetValue(ValueName);
            if (raw is not int i)
            {
                return null;
            }

            // 0 maps to Dark and 1 maps to Light. Any other integer, such as 2, gives null.
            return i switch
            {
                0 => WindowsTheme.Dark,
                1 => WindowsTheme.Light,
                _ => null,
            };
        }
        catch (Exception ex)
        {
            Log.Warn($"Failed to read Windows Apps theme from registry: {ex.Message}");
            return null;
        }
    }
}
