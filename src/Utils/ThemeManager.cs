/*
 * Keeps the UI library's selected theme and the app's own Light/Dark brush dictionary in step.
 * Apply looks up the requested theme by name in the selector service's list, then moves to the WPF
 * dispatcher if needed so that ApplyOnUiThread can do three things: set the selector's selection,
 * swap the brush dictionary in the application's merged resources, and raise AppThemeChanged.
 * ApplyWindowsThemeOrDefault reads the Windows apps theme through the injected reader and passes
 * the result to Apply. CurrentAppTheme is derived from the selected theme's name, so it reports
 * Dark only when that name is "Dark" in any casing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Telvonex.UI.Components;

namespace ZalroRia.Utils
{
    /// <summary>
    /// Owns runtime theme state: which Telvonex UI theme is applied plus the app-specific
    /// Light/Dark brush dictionary. Windows theme detection is injected.
    /// </summary>
    public sealed class ThemeManager : IThemeManager
    {
        private readonly IThemeSelectorService _themeSelectorService;
        private readonly IWindowsThemeReader _windowsThemeReader;
        /// <summary>
        /// The brush dictionary this instance last merged into the application's resources, kept so
        /// the next swap can remove that exact instance; null until the first swap.
        /// </summary>
        private ResourceDictionary _currentCustomBrushDictionary;
        /// <summary>
        /// False until the first apply, so the first ApplyOnUiThread call goes through even when
        /// the selected theme already matches.
        /// </summary>
        private bool _customBrushesApplied;

        public ThemeManager(IThemeSelectorService themeSelectorService, IWindowsThemeReader windowsThemeReader)
        {
            _themeSelectorService = themeSelectorService
                ?? throw new ArgumentNullException(nameof(themeSelectorService));
            _windowsThemeReader = windowsThemeReader
                ?? throw new ArgumentNullException(nameof(windowsThemeReader));

            // Populates Themes without a theme path.
            _themeSelectorService.Initialize(null);
        }

        /// <inheritdoc />
        public IReadOnlyList<Theme> Themes => _themeSelectorService.Themes;

        /// <inheritdoc />
        public Theme SelectedTheme => _themeSelectorService.SelectedTheme;

        /// <inheritdoc />
        public AppTheme CurrentAppTheme =>
            string.Equals(SelectedTheme.Name, "Dark", StringComparison.OrdinalIgnoreCase)
                ? AppTheme.Dark
                : AppTheme.Light;

        /// <inheritdoc />
        public event EventHandler<AppTheme>? AppThemeChanged;

        /// <inheritdoc />
        public void Apply(AppTheme theme)
        {
            // Any value other than Dark maps to "Light".
            string themeName = theme == AppTheme.Dark ? "Dark" : "Light";
            var match = Themes
                .Where(t => string.Equals(t.Name, themeName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // With no theme of that name nothing changes: no brushes are swapped and
            // AppThemeChanged is not raised.
            if (match.Count == 0)
            {
                Log.Warn($"Theme '{themeName}' not found. Available: {string.Join(", ", Themes.Select(t => t.Name))}");
                return;
            }

            // If several themes share the name (compared case-insensitively), the first in Themes
            // order wins.
            Theme target = match[0];

            // Apply on the UI thread when called from a background thread.
            var dispatcher = Application.Current?.Dispatcher;
            // Without a current Application the dispatcher is null, and the apply runs directly on
            // the calling thread.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // Invoke blocks until ApplyOnUiThread finishes, so the new theme is in place when
                // Apply returns.
                dispatcher.Invoke(() => ApplyOnUiThread(target, theme));
                return;
            }

            ApplyOnUiThread(target, theme);
        }

        /// <inheritdoc />
        public void ApplyWindowsThemeOrDefault(AppTheme fallback = AppTheme.Light)
        {
            // No reading selects the fallback; e.g. Dark gives AppTheme.Dark, and null with the
            // default fallback gives Light.
            WindowsTheme? windowsTheme = _windowsThemeReader.TryGetAppsTheme();
            AppTheme target = windowsTheme == WindowsTheme.Dark
                ? AppTheme.Dark
                : windowsTheme == WindowsTheme.Light
                    ? AppTheme.Light
                    : fallback;

            Apply(target);
        }

        private void ApplyOnUiThread(Theme match, AppTheme theme)
        {
            // Skip when the theme is unchanged and the brushes are already in place.
            if (theme == CurrentAppTheme && _customBrushesApplied)
                return;

            // The selection changes before the event fires, so handlers already see the new
            // CurrentAppTheme.
            _themeSelectorService.SelectedTheme = match;
            ApplyCustomBrushes(theme);
            // Set even when ApplyCustomBrushes returned early for lack of an Application, so a
            // later call with the same theme is skipped.
            _customBrushesApplied = true;

            AppThemeChanged?.Invoke(this, theme);
        }

        /// <summary>
        /// Swaps in the app-specific Light/Dark brush dictionary by replacing the
        /// previously applied one.
        /// </summary>
        private void ApplyCustomBrushes(AppTheme theme)
        {
            // Without an Application there is no resource tree; the stored dictionary reference is
            // kept unchanged.
            if (Application.Current == null) return;

            var merged = Application.Current.Resources.MergedDictionaries;
            // Removing the previous instance first keeps one app brush dictionary merged; without
            // it each switch would add another.
            if (_currentCustomBrushDictionary != null)
                merged.Remove(_currentCustomBrushDictionary);

            string theme_name = theme == AppTheme.Dark ? "Dark" : "Light";
            _currentCustomBrushDictionary = new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/Resources/Brushes/{theme_name}.xaml", UriKind.Absolute)
            };
            merged.Add(_currentCustomBrushDictionary);
        }
    }
}
