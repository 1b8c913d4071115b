using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils;
using Microsoft.Win32;
using static ZalroRia.Controls.CustomMessageBoxWindow;

namespace ZalroRia.Utils
{
    /// <summary>
    /// Optionally removes all per-user application data when the application is
    /// uninstalled via "Apps &amp; features". Intended to be invoked by the MSI uninstall
    /// custom action with the <c>--uninstall-cleanup</c> command-line switch, which runs
    /// in the context of the exact user being uninstalled.
    /// </summary>
    internal static class UninstallCleanup
    {
        /// <summary>Command line argument that triggers the uninstall cleanup flow.</summary>
        internal const string UninstallArgument = "--uninstall-cleanup";

        /// <summary>
        /// Names that <see cref="UserSettingsManager"/> may use for the settings folder
        /// (assembly-derived name plus the known legacy/alternate product names). The
        /// actual folder name may carry a hash suffix (e.g. "&lt;name&gt;.exe_&lt;hash&gt;"),
        /// hence prefix matching in <see cref="RemoveUserSettingsFolders"/>.
        /// </summary>
        private static readonly string[] KnownAssemblyNames = { "ZalroRia" };

        /// <summary>
        /// Folders, relative to %LocalAppData%, that
        /// <see cref="System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal"/>
        /// settings are stored under. The first component or two depend on the
        /// CompanyName/ProductName assembly attributes.
        /// </summary>
        private static readonly string[] SettingsRootFolders = { "", "NorroVo", "NorroVo_AB" };

        /// <summary>
        /// Shows a Yes/No prompt. If confirmed, removes registry keys, the Roaming settings
        /// folder, and the settings folders stored under %LocalAppData%.
        /// </summary>
        internal static void PromptAndRemoveUserData()
        {
            var uninstall = AppInfo.Translation?.Uninstall;
            string title = uninstall?.Title ?? "Uninstall ZalroRia";
            string question = uninstall?.RemoveSettingsQuestion
                ?? "Do you also want to remove your ZalroRia settings and preferences for the current user? This cannot be undone. Log files are not removed.";
            // The Pro name is also shown when no installed version is found.
            string productName = AcsUtils.GetInstalledVersion() == null || AcsUtils.IsProVersionInstalled()
                ? AppInfo.Translation?.Acs?.AcsProName ?? "TELVONEX Camera Station Pro"
                : AppInfo.Translation?.Acs?.Acs5Name ?? "TELVONEX Camera Station 5";
            string notAffected = uninstall?.NotAffected ?? "{0} and stored recordings are not affected.";
            // Only the literal "{0}" is replaced, so a translation with other placeholders passes
            // them through unchanged.
            question += "\n\n" + notAffected.Replace("{0}", productName);

            var result = UIManager.MessageBox(
                question,
                title,
                MessageBoxButton.YesNo,
                MessageBoxIcon.Question,
                isYesButtonDefault: false,
                isOkButtonDefault: false,
                isTopmost: true);

            if (result != MessageBoxResult.Yes)
            {
                Log.Info("UninstallCleanup: User chose to keep application data.");
                return;
            }

            Log.Info("UninstallCleanup: User chose to remove application data.");
            // Each removal step catches and logs its own errors, so a failure in one never stops
            // the later steps.
            RemoveRegistryData();
            RemoveRoamingAppData();
            RemoveUserSettingsFolders();
            RemovePersistedCredential();
        }

        /// <summary>Deletes the application's entire registry key under HKCU.</summary>
        private static void RemoveRegistryData()
        {
            try
            {
                // The key is only opened to check that it exists, and it is disposed before the
                // tree is deleted.
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryUtils.BaseCurrentUserPath))
                {
                    if (key == null)
                    {
                        Log.Debug($"UninstallCleanup: Registry key '{RegistryUtils.BaseCurrentUserPath}' not present, nothing to remove.");
                        return;
                    }
                }

                Registry.CurrentUser.DeleteSubKeyTree(RegistryUtils.BaseCurrentUserPath, throwOnMissingSubKey: false);
                Log.Info($"UninstallCleanup: Removed registry key '{RegistryUtils.BaseCurrentUserPath}'.");
            }
            catch (Exception ex)
            {
                Log.Warn($"UninstallCleanup: Could not remove registry key '{RegistryUtils.BaseCurrentUserPath}': {ex.Message}");
            }
        }

        /// <summary>Deletes this product's Roaming AppData folder (App.Settings, Customisation, etc.).</summary>
        private static void RemoveRoamingAppData()
        {
            DeleteDirectory(CommonUtils.RoamingAppDataPath);
        }

        /// <summary>
        /// Removes the persisted Credential Manager entry.
        /// If credentialStore is null the Windows Credential Manager is used.
        /// </summary>
        internal static void RemovePersistedCredential(ICredentialStore credentialStore = null)
        {
            try
            {
                var store = credentialStore ?? new WindowsCredentialStore();
                // The existence check only decides the log level; Remove is attempted either way.
                bool existed = store.Exists("ZalroRia\\token");
                if (!store.Remove("ZalroRia\\token"))
                {
                    Log.Warn("UninstallCleanup: Could not remove persisted credential 'ZalroRia\\token'.");
                    return;
                }

                if (existed)
                    Log.Info("UninstallCleanup: Removed persisted credential 'ZalroRia\\token'.");
                else
                    Log.Debug("UninstallCleanup: No confirmed prior entry for credential 'ZalroRia\\token'; removal step completed.");
            }
            catch (Exception ex)
            {
                Log.Warn($"UninstallCleanup: Could not remove persisted credential 'ZalroRia\\token': {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes every folder under %LocalAppData% that
        /// <see cref="System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal"/>
        /// may have created for this product, which includes the version/hash/side_by_side
        /// subfolder structure.
        /// </summary>
        internal static void RemoveUserSettingsFolders(string? localAppDataOverride = null)
        {
            string baseLocalAppData = localAppDataOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            int removedCount = 0;
            var scannedRoots = new List<string>();

            // The empty entry stands for %LocalAppData% itself, scanned alongside the
            // company-named subfolders.
            foreach (string rootFolder in SettingsRootFolders)
            {
                string root = string.IsNullOrEmpty(rootFolder)
                    ? baseLocalAppData
                    : Path.Combine(baseLocalAppData, rootFolder);

                try
                {
                    // Roots that do not exist are skipped and left out of the scanned list that
                    // gets logged.
                    if (!Directory.Exists(root))
                        continue;
                    scannedRoots.Add(root);

                    foreach (string appName in GetApplicationNames())
                    {
                        // The folder may be named exactly the app, or a hashed variant.
                        foreach (string candidate in Directory.GetDirectories(root, appName + "*"))
                        {
                            // The wildcard also matches names such as "ZalroRiaOld",
                            // so the name is checked again for an exact match or a "_" or ".exe_"
                            // suffix.
                            if (!IsSettingsFolderFor(Path.GetFileName(candidate), appName))
                                continue;
                            if (DeleteDirectory(candidate))
                                removedCount++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one root leaves the remaining roots still scanned.
                    Log.Warn($"UninstallCleanup: Could not enumerate settings folders in '{root}': {ex.Message}");
                }
            }

            if (removedCount == 0)
                Log.Debug($"UninstallCleanup: No settings folders matched in: {string.Join(", ", scannedRoots)}");
        }

        /// <summary>Distinct application names, in preference order (exe name first).</summary>
        internal static IEnumerable<string> GetApplicationNames()
        {
            string exeName = Assembly.GetExecutingAssembly().GetName().Name;
            // The executable name comes first, and a known name that differs only by case is
            // dropped as a duplicate.
            return KnownAssemblyNames
                .Prepend(exeName)
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true if a folder name belongs to the given application, either as an exact
        /// match (e.g. "SwitchTool.exe") or as a hashed variant
        /// (e.g. "SwitchTool.exe_Url_abcdef1234567890").
        /// </summary>
        internal static bool IsSettingsFolderFor(string folderName, string appName)
        {
            return folderName.Equals(appName, StringComparison.OrdinalIgnoreCase)
                || folderName.StartsWith(appName + "_", StringComparison.OrdinalIgnoreCase)
                || folderName.StartsWith(appName + ".exe_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Recursively deletes a directory, swallowing and logging any error.</summary>
        private static bool DeleteDirectory(string? path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return false;
                if (!Directory.Exists(path))
                {
                    Log.Debug($"UninstallCleanup: Folder '{path}' not present, nothing to remove.");
                    return false;
                }

                Directory.Delete(path, recursive: true);
                Log.Info($"UninstallCleanup: Removed folder '{path}'.");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn($"UninstallCleanup: Could not remove folder '{path}': {ex.Message}");
                return false;
            }
        }
    }
}
