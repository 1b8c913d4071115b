/*
 * Exposes the shared theme manager's theme list and current selection as static properties, so
 * setting SelectedTheme changes the manager's selection directly.
 */
using Telvonex.UI.Components;
using ZalroRia.Utils;
using System.Collections.Generic;

namespace ZalroRia.ViewModels
{
    internal class ThemeSettingsViewModel
    {
        public static IEnumerable<Theme> Themes => ThemeManager.Instance.Themes;

        public static Theme SelectedTheme
        {
            get => ThemeManager.Instance.SelectedTheme;
            set => ThemeManager.Instance.SelectedTheme = value;
        }
    }
}
