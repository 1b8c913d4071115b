using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shell;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.Pages;
using QRCoder;

namespace ZalroRia.Utils;
/// <summary>
/// Provides a utility class with miscellaneous functions.
/// </summary>
public static class CommonUtils
{
    private static readonly Translations translation = AppInfo.Translation;

    /// <summary>
    /// Only the legacy flag file lives here; the whole folder is deleted once the flag is migrated.
    /// </summary>
    public static string RoamingAppDataPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TELVONEX Recorder Toolbox"
    );
    public static string OldWizardFlagPath { get; } = Path.Combine(RoamingAppDataPath, "WizardFlag.txt");

    private const string WizardFlagKey = "WizardFlag";

    [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
    public static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// Any registry error reads as "not set", so the wizard runs again rather than being skipped.
    /// </summary>
    public static bool IsWizardFlagSet()
    {
        try
        {
            return RegistryUtils.GetCurrentUserDword(WizardFlagKey);
        }
        catch
        {
            return false; // Default to false if the registry key is not found or an error occurs
        }
    }

    public static void UpdateWizardFlag(bool shouldSetFlag)
    {
        try
        {
            RegistryUtils.SetCurrentUserDword(WizardFlagKey, shouldSetFlag);
        }
        catch (Exception ex)
        {
            UIManager.MessageBox($"Unexpected Error updating WizardFlag: {ex.Message}", translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error, false, false, false);
        }
    }

    /// <summary>
    /// The registry is written before the file is removed, so a failed delete leaves the flag
    /// already migrated and the next run just repeats it.
    /// </summary>
    public static void CheckAndMigrateWizardFlag()
    {
        try
        {
            // Check for file in Roaming
            if (File.Exists(OldWizardFlagPath))
            {
                // Update registry
                UpdateWizardFlag(true);

                // Delete the file and folder
                File.Delete(OldWizardFlagPath);
                if (Directory.Exists(RoamingAppDataPath))
                {
                    // Deletes the entire folder recursively, not only the flag file.
                    Directory.Delete(RoamingAppDataPath, true);
                }
            }
        }
        catch (Exception ex)
        {
            UIManager.MessageBox($"Error in checking/migrating WizardFlag: {ex.Message}", translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error, false, false, false);
        }
    }

    /// <summary>
    /// Performs a WMI query and returns the results.
    /// </summary>
    /// <param name="queryString">The WMI query string.</param>
    /// <returns>A ManagementObjectCollection object containing the query results.</returns>
    public static ManagementObjectCollection? PerformWmiQuery(string queryString)
    {
        // The searcher is not disposed; the returned collection stays live for the caller, who
        // owns disposing it.
        try
        {
            var searcher = new ManagementObjectSearcher(queryString);
            // Null means the query failed and the user has already been shown a message.
            return searcher.Get();
        }
        catch (ManagementException me)
        {
            UIManager.MessageBox($"WMI query failed: {me.Message}", translation.Common.Information, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Information, false, false, false);
        }
        catch (Exception e)
        {
            UIManager.MessageBox($"General error during WMI query: {e.Message}", translation.Common.Information, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Information, false, false, false);
        }
        return null;
    }

    /// <summary>
    /// Reboots the computer.
    /// </summary>
    public static void RebootComputer()
    {
        try
        {
            // "/r /t 0" restarts at once with no grace period; only security and invalid-operation
            // errors are caught, others propagate.
            var startInfo = new ProcessStartInfo("shutdown", "/r /t 0")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            Process.Start(startInfo);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException || ex is InvalidOperationException)
        {
            UIManager.MessageBox($"Failed to reboot the computer: {ex.Message}", translation.Common.Information, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Information, false, false, false);
        }
    }

    /// <summary>
    /// Removes the back entry from the frame's navigation history.
    /// </summary>
    /// <param name="frame">The frame object.</param>
    public static void RemoveBackEntry(Frame frame)
    {
        // Adds a handler on every call, so calling this twice on the same frame removes two back
        // entries per navigation.
        frame.Navigated += (s, e) =>
        {
            var navigationService = NavigationService.GetNavigationService(frame.Content as DependencyObject);
            navigationService?.RemoveBackEntry();
        };
    }

    /// <summary>
    /// Generates a QR code image from the specified URL and sets it as the source for an Image control.
    /// </summary>
    /// <param name="control">The Image control to set the QR code source for.</param>
    /// <param name="url">The URL to generate the QR code from.</param>
    public static void GenerateQRCode(Image control, string url) => control.Source = CreateQRCode(url);

    public static BitmapSource CreateQRCode(string url)
    {
        using var qrGenerator = new QRCodeGenerator();
        // Error correction level Q lets the code scan with part of it damaged, at the cost of a
        // denser pattern.
        using var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new QRCode(qrCodeData);
        // 20 pixels per module, e.g. a 25-module code gives about a 500 pixel image before quiet
        // zone.
        using var qrCodeImage = qrCode.GetGraphic(20);
        var source = ConvertBitmapToBitmapSource(qrCodeImage);
        // Frozen so the image can be used from threads other than the one that created it.
        source.Freeze();
        return source;
    }

    public static BitmapSource ConvertBitmapToBitmapSource(System.Drawing.Bitmap bitmap)
    {
        // GetHbitmap allocates a GDI handle that WPF does not own; it must be freed with
        // DeleteObject or GDI handles leak.
        var handle = bitmap.GetHbitmap();
        try
        {
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                handle,
                IntPtr.Zero,
                System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }
        finally
        {
            DeleteObject(handle);
        }
    }

    /// <summary>
    /// Checks if a process with the specified name is currently running.
    /// </summary>
    /// <param name="processName">The name of the process to check.</param>
    /// <returns>True if a process with the specified name is running, otherwise false.</returns>
    public static bool IsProcessRunning(string processName)
    {
        // Process objects hold OS handles, so each is disposed once the count is taken.
        var processes = Process.GetProcessesByName(processName);
        bool isRunning = processes.Length > 0;

        foreach (var process in processes)
        {
            process.Dispose();
        }

        return isRunning;
    }

    /// <summary>
    /// Generates a random string of alphanumeric characters.
    /// </summary>
    /// <param name="length">The length of the random string.</param>
    /// <returns>A random string of alphanumeric characters.</returns>
    /// <exception cref="ArgumentException">Thrown when the length is less than 1.</exception>
    /// <example>
    /// string randomString = GenerateRandomString(10);
    /// </example>
    public static string GenerateRandomString(int length)
    {
        const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        // Zero or negative lengths throw instead of returning an empty string.
        if (length <= 0)
        {
            throw new ArgumentException("Length must be greater than zero.", nameof(length));
        }

        StringBuilder res = new();
        using RandomNumberGenerator rng = RandomNumberGenerator.Create();
        // One random byte per character; with 62 characters, 256 % 62 gives the first 8 characters
        // a slightly higher chance.
        byte[] uintBuffer = new byte[length];

        rng.GetBytes(uintBuffer);

        for (int i = 0; i < length; i++)
        {
            res.Append(chars[uintBuffer[i] % chars.Length]);
        }

        return res.ToString();
    }

    /// <summary>
    /// Checks if .NET 8 or a higher version is installed on the system.
    /// </summary>
    /// <returns>
    /// <c>true</c> if .NET 8 or a higher version is installed; otherwise, <c>false</c>.
    /// </returns>
    public static bool IsDotnet8OrHigherInstalled() => GetDotnetRuntimes().Any(
        version => version.Major >= 8
    );

    private static List<Version> GetDotnetRuntimes()
    {
        var runtimeVersions = new List<Version>();

        try
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = "dotnet",
                Arguments = "--list-runtimes",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(processStartInfo);
            if (process == null)
                return runtimeVersions;

            string? output = process.StandardOutput.ReadToEnd();
            // Empty lines are dropped so only runtime entries are examined.
            string[] lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string line in lines)
            {
                // Expects lines like "Microsoft.NETCore.App 8.0.1 [path]", where the second token
                // is the version.
                if (line.StartsWith("Microsoft.NETCore.App") && Version.TryParse(line.Split(' ')[1], out var version))
                    runtimeVersions.Add(version);
            }
        }
        catch (Exception)
        {
        }
        // A missing dotnet host or any failure gives an empty list, which reads as "no runtime
        // installed".
        return runtimeVersions;
    }
}
