/*
 * Builds the view model that wires a ThemeManager to the model's own ThemeSelectorService.
 */
namespace Telvonex.UI.Components.TestAppCore.ViewModels
{
    using System.Windows;
    using System.Windows.Threading;
    using ZalroRia.SwitchUtils;
    using ZalroRia.Utils;

    internal class MainViewModel
    {
        public ThemeManager ThemeManager { get; set; }
        public ThemeSelectorService ThemeSelectorService { get; } = new ThemeSelectorService();

        public MainViewModel()
        {
            // CurrentDispatcher belongs to the constructing thread, so the model must be created
            // on the UI thread.
            this.ThemeManager = new ThemeManager(Dispatcher.CurrentDispatcher, this.ThemeSelectorService);
        }
    }
}
