/*
 * Switches the application between its Dark and Light themes to follow the current user's Windows
 * app-mode setting.
 */
using Telvonex.UI.Components;
using Microsoft.Win32;
using System.Linq;
using System.Windows.Threading;

namespace ZalroRia.Utils
{
    public class ThemesUtils
    {
        private readonly Dispatcher dispatcher;
        private readonly ThemeSelectorService themeSelectorService;
        public ThemesUtils(Dispatcher dispatcher, ThemeSelectorService themeSelectorService)
        {
            this.dispatcher = dispatcher;
            this.themeSelectorService = themeSelectorService;

            // Themes are loaded from this pack URI once at construction, before ApplyCurrentTheme
            // can select among them.
            themeSelectorService.Initialize("pack://application:,,,/Telvonex.UI.Components.TestAppCore;component/Resources/ExtendedThemes/");
        }

        public void ApplyCurrentTheme()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
            {
                if (key != null)
                {
                    object registryValueObject = key.GetValue("AppsUseLightTheme");
                    if (registryValueObject != null)
                    {
                        int registryValue = (int)registryValueObject;
                        // The registry value is unboxed as int; 0 means dark mode, any other
                        // number selects Light. A missing key or value leaves the theme unchanged.
                        string themeName = (registryValue == 0) ? "Dark" : "Light";

                        // If no theme has the chosen name, SelectedTheme becomes null.
                        themeSelectorService.SelectedTheme = themeSelectorService.Themes.FirstOrDefault(t => t.Name == themeName);
                    }
                }
            }
        }
    }
}
