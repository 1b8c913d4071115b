using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZalroRia.DataModels;
using ZalroRia.Wizard.Interfaces;
using ZalroRia.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using ZalroRia.Utils;
using ZalroRia.Controls;

namespace ZalroRia.Wizard.FinishTasks
{
    /// <summary>
    /// Finish step that applies the chosen light or dark theme to Windows by opening a .theme file,
    /// then closes the Settings window that this opens.
    /// </summary>
    public class ThemeSettingsTask : BaseWizardTask
    {
        private readonly ThemeSettings _themeSettings;
        private readonly IWindowsThemeReader _windowsThemeReader;

        public override string TaskType => "ThemeSettingsTask";
        public override string Title { get; }
        public override bool IsContentChanged => _themeSettings.IsContentChanged;
        public override bool ShowMoreDetails => false;
        public override bool RequiresElevation => false;

        /// <summary>
        /// Any theme other than Dark is shown as Light.
        /// </summary>
        public override string ContentData => _themeSettings.CurrentTheme != AppTheme.Dark
            ? translation.Wizard.SelectThemeLight
            : translation.Wizard.SelectThemeDark;

        public ThemeSettingsTask(ThemeSettings themeSettings)
        {
            _themeSettings = themeSettings ?? throw new ArgumentNullException(nameof(themeSettings));
            // Resolved from the global service provider because the constructor only receives the
            // settings.
            _windowsThemeReader = ServiceProviderBuilder.ServiceProvider.GetRequiredService<IWindowsThemeReader>();
            Title = translation.Wizard.ThemeTaskTitle;
        }

        public override void Execute()
        {
            try
            {
                // Success is reported as soon as the theme file has launched; closing the Settings
                // window goes on in the background and cannot change the state.
                UpdateState(TaskState.Ongoing);
                ApplyThemeToWindowsIfNeeded(_themeSettings.CurrentTheme);
                UpdateState(TaskState.Success);
            }
            catch (Exception ex)
            {
                UIManager.MessageBox($"Failed to apply theme: {ex.Message}",
                    translation.Common.Error, System.Windows.MessageBoxButton.OK,
                    CustomMessageBoxWindow.MessageBoxIcon.Error);
                UpdateState(TaskState.Fail);
            }
        }

        private void ApplyThemeToWindowsIfNeeded(AppTheme selectedTheme)
        {
            // If the reader gives neither Light nor Dark, the check below does not match and the
            // theme is applied anyway.
            var themeAsAppliedInApps = _windowsThemeReader.TryGetAppsTheme();

            // Nothing to do if Windows already reports the state we are about to apply.
            if ((selectedTheme == AppTheme.Light && themeAsAppliedInApps == WindowsTheme.Light) 
                || (selectedTheme == AppTheme.Dark && themeAsAppliedInApps == WindowsTheme.Dark))
            {
                return;
            }

            // Check available themes
            string oemThemePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Microsoft\Windows\Themes\oem.theme");
            string defaultOemThemePath = @"C:\Users\Default\AppData\Local\Microsoft\Windows\Themes\oem.theme";
            string knownOemDarkThemePath = @"C:\Windows\Resources\Themes\Telvonex_dark_theme.theme";
            string fallbackDarkThemePath = @"C:\Windows\Resources\Themes\Telvonex_Theme_Dark.theme";

            // Light falls back from the current user's oem.theme to the Default profile's copy;
            // dark falls back between two fixed files under the Windows themes folder.
            string oemLightThemePath = File.Exists(oemThemePath) ? oemThemePath : defaultOemThemePath;
            string oemDarkThemePath = File.Exists(knownOemDarkThemePath) ? knownOemDarkThemePath : fallbackDarkThemePath;
            string themePath = selectedTheme == AppTheme.Light ? oemLightThemePath : oemDarkThemePath;

            // The fallback path may be missing too, so it is checked again; the error names both
            // places that were looked at.
            if (!File.Exists(themePath))
            {
                string searched = selectedTheme == AppTheme.Light
                    ? $"'{oemThemePath}' or '{defaultOemThemePath}'"
                    : $"'{knownOemDarkThemePath}' or '{fallbackDarkThemePath}'";
                throw new FileNotFoundException(
                    $"No Windows theme file found for the {selectedTheme} theme (looked for {searched}).");
            }

            ApplyThemeInWindows(themePath, selectedTheme);
        }

        /// <summary>
        /// Applies a Windows OS theme by executing the theme configuration file.
        /// </summary>
        /// <param name="themePath">Full path to the theme file (e.g., "C:\Windows\Resources\Themes\oem.theme").</param>
        /// <exception cref="Exception">Thrown when theme application fails.</exception>
        private void ApplyThemeInWindows(string themePath, AppTheme targetTheme)
        {
            try
            {
                // Applying a theme via its .theme file makes Windows open a Settings app window.
                // Remember which ones exist now so the window(s) this apply opened can be told apart.
                var preExistingSettingsPids = GetSystemSettingsPids();

                // The path is quoted so spaces in a profile path survive the command line.
                if (!ExecuteCommand($"\"{themePath}\"", false))
                {
                    throw new InvalidOperationException("Failed to apply theme using command.");
                }

                CloseSettingsWindowsUsedByThemeApply(targetTheme, preExistingSettingsPids);
            }
            catch (Exception ex)
            {
                // Wraps every failure, including the one thrown above, so the caller sees one
                // message prefix.
                throw new Exception("Error applying theme: " + ex.Message, ex);
            }
        }

        private static HashSet<int> GetSystemSettingsPids()
        {
            var pids = new HashSet<int>();
            foreach (var process in Process.GetProcessesByName("SystemSettings"))
            {
                // Only the Id is needed, so each Process handle is released at once.
                using (process)
                {
                    pids.Add(process.Id);
                }
            }
            return pids;
        }

        /// <summary>
        /// Launching a .theme file makes Windows open a Settings app window (SystemSettings.exe).
        /// Once Windows reports the target theme, or the wait times out (a warning is logged then),
        /// the Settings processes started by the apply are killed; if none were started, the
        /// existing ones are closed instead.
        ///
        /// This runs on a background task so the caller is not blocked by the wait.
        /// </summary>
        private void CloseSettingsWindowsUsedByThemeApply(AppTheme targetTheme, HashSet<int> preExistingPids)
        {
            // Fire-and-forget: Execute returns before the wait ends, and any exception in this
            // task goes unobserved.
            _ = Task.Run(async () =>
            {
                var waitTimeout = TimeSpan.FromSeconds(5);
                var themeApplied = await WaitForWindowsThemeAppliedAsync(targetTheme, waitTimeout).ConfigureAwait(false);
                if (!themeApplied)
                {
                    Log.Warn($"Windows did not report the {targetTheme} theme within {waitTimeout.TotalSeconds:0}s of applying it; " +
                             "closing the Settings window(s) the theme apply used anyway.");
                }

                var settingsProcesses = Process.GetProcessesByName("SystemSettings");
                try
                {
                    // A PID that was not seen before the apply marks a window the apply opened.
                    // Only those get killed, unless none exist, in which case every Settings
                    // process is killed.
                    var hasNewProcess = settingsProcesses.Any(p => !preExistingPids.Contains(p.Id));

                    foreach (var process in settingsProcesses)
                    {
                        // Prefer the processes this apply introduced; if none appeared, Windows reused an existing one.
                        if (preExistingPids.Contains(process.Id) && hasNewProcess)
                        {
                            continue;
                        }

                        try
                        {
                            if (!process.HasExited)
                                process.Kill();
                        }
                        catch
                        {
                            // Ignore errors when closing the window, the theme is already applied.
                        }
                    }
                }
                finally
                {
                    // Every process returned above is disposed, including the ones that were
                    // skipped.
                    foreach (var process in settingsProcesses)
                    {
                        process.Dispose();
                    }
                }
            });
        }

        /// <summary>
        /// Polls registry state until Windows reports the requested theme or timeout is reached.
        /// </summary>
        private async Task<bool> WaitForWindowsThemeAppliedAsync(AppTheme targetTheme, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;

            // Polls every 100 ms, so a 5 s timeout gives about 50 reads before giving up.
            while (DateTime.UtcNow < deadline)
            {
                var themeAsAppliedInApps = _windowsThemeReader.TryGetAppsTheme();

                if ((targetTheme == AppTheme.Light && themeAsAppliedInApps == WindowsTheme.Light)
                    || (targetTheme == AppTheme.Dark && themeAsAppliedInApps == WindowsTheme.Dark))
                {
                    return true;
                }

                await Task.Delay(100).ConfigureAwait(false);
            }

            return false;
        }
    }
}
