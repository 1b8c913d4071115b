/*
 * Backs the wizard page where the user picks a light or dark application theme by clicking one of
 * two cards. The constructor applies the Windows theme, falling back to Light, and records the
 * result as the baseline. On load the page restores any theme the user committed earlier. Each
 * card click applies the chosen theme at once and moves the highlight. CommitData stores the
 * selection in WizardData and flags a change only when it differs from the baseline.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.DependencyInjection;
using ZalroRia.Utils;
using Microsoft.Extensions.DependencyInjection;
using ZalroRia.Wizard.Interfaces;

namespace ZalroRia.Wizard.Pages
{
    /// <summary>
    /// Interaction logic for ThemeSettingPage.xaml
    /// </summary>
    public partial class ThemeSettingPage : Page, IValidatablePage, IDataCommitter
    {
        private readonly ZalroRia.DataModels.Translations translation = Configuration.AppInfo.Translation;
        private readonly WizardData _wizardData;
        private readonly IThemeManager _themeManager;
        private readonly AppTheme _initialTheme;
        private AppTheme _selectedThemeLocal;
        /// <summary>
        /// The field is static, so every page instance shares one brush for the selected card's
        /// border.
        /// </summary>
        private static readonly SolidColorBrush CardHighlightBrush =
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFCC33"));

        public event EventHandler? InputValidityChanged;

        // Always true — themes can never be invalid.
        public bool AreInputsValid => true;

        public ThemeSettingPage(WizardData wizardData)
        {
            this.InitializeComponent();
            _wizardData = wizardData;

            // Resolved from the application's service provider, so IThemeManager must be
            // registered before this page is built.
            _themeManager = ServiceProviderBuilder.ServiceProvider.GetRequiredService<IThemeManager>();
            _themeManager.ApplyWindowsThemeOrDefault(AppTheme.Light);
            // The baseline is taken after the Windows theme is applied, so CommitData compares the
            // choice against what the system gives by default.
            _initialTheme = _themeManager.CurrentAppTheme;

            GetStartedHeader.Text = translation.Wizard.GetStartedHeader;
            GetStartedIntro.Text = translation.Wizard.GetStartedIntro;
            SelectThemeLight.Text = translation.Wizard.SelectThemeLight;
            SelectThemeDark.Text = translation.Wizard.SelectThemeDark;

            // local language used in case Application.Language were not set yet
            WindowHelper.AdjustWelcomeHeader(WelcomeHeaderRow1, WelcomeHeaderRow2, TelvonexDotWelcome1, TelvonexDotWelcome2,
                                             NvrModel.ModelName, translation.Common.WelcomeHeader, LanguageUtils.Language);

            this.Loaded += ThemesPage_Loaded;
        }

        private void ThemesPage_Loaded(object sender, RoutedEventArgs e)
        {
            // ThemeSettings.IsContentChanged tells us whether the user
            // has already been here this session.
            _selectedThemeLocal = _wizardData.ThemeSettings.IsContentChanged
                                     ? _wizardData.ThemeSettings.CurrentTheme
                                     : _themeManager.CurrentAppTheme;

            // Runs on every Loaded, so the highlight matches the restored choice each time the
            // page is shown; e.g. baseline Light with a committed Dark restores Dark and
            // highlights the dark card.
            UpdateCardHighlight(_selectedThemeLocal);
        }

        private void LightThemeCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectTheme(AppTheme.Light);
        }

        private void DarkThemeCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectTheme(AppTheme.Dark);
        }

        private void SelectTheme(AppTheme theme)
        {
            try
            {
                // The selection is recorded before Apply, and the theme takes effect right away
                // rather than at CommitData; a failure is shown in a message box instead of
                // reaching the mouse handler.
                _selectedThemeLocal = theme;
                _themeManager.Apply(theme);
                UpdateCardHighlight(theme);
            }
            catch (System.Exception ex)
            {
                UIManager.MessageBox("Unexpected Error " + ex.Message,
                                     translation.Common.Error,
                                     MessageBoxButton.OK,
                                     CustomMessageBoxWindow.MessageBoxIcon.Error);
            }
        }

        private void UpdateCardHighlight(AppTheme theme)
        {
            // Any theme other than Light is shown as Dark, so exactly one card and one checkbox
            // are marked.
            bool isLight = theme == AppTheme.Light;

            LightThemeCard.BorderBrush = isLight ? CardHighlightBrush : Brushes.Transparent;
            DarkThemeCard.BorderBrush = isLight ? Brushes.Transparent : CardHighlightBrush;

            LightThemeCheckBox.IsChecked = isLight;
            DarkThemeCheckBox.IsChecked = !isLight;
        }

        public void CommitData()
        {
            _wizardData.ThemeSettings.CurrentTheme = _selectedThemeLocal;
            // Picking another theme and then switching back to the baseline leaves
            // IsContentChanged false.
            _wizardData.ThemeSettings.IsContentChanged = _selectedThemeLocal != _initialTheme;
        }
    }
}
