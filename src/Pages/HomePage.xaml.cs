/*
 * Builds the home page from injected controls and drives two registry-backed prompts. On each
 * Loaded it refreshes the inbox icon and the ACS 5 info button. It then rebuilds contentFrame with
 * the ACS control first, adding the switch and SCV controls only when NvrModel reports them.
 * Finally it attaches to the firmware view model's login requests, which show or hide the login
 * overlay. Unloaded detaches those handlers, so each load pairs with one unload.
 */
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.UI;
using ZalroRia.Utils;
using ZalroRia.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;


namespace ZalroRia.Pages;

/// <summary>
/// Interaction logic for HomePage.xaml
/// </summary>
public partial class HomePage : Page
{
    private readonly AcsUserControl _acsUserControl;
    private readonly SwitchFirmwareControl _switchFirmwareControl;
    private readonly SCVUserControl _scvUserControl;
    private readonly SwitchFirmwareViewModel _firmwareViewModel;
    private readonly LoginOverlayHost _loginOverlay;
    private readonly Translations translation = AppInfo.Translation;

    // Registry keys (keep aligned with registry)
    private const string ProPathSelectedKey = "ProPathSelected";
    private const string ProLandingPageShownKey = "ProLandingPageShown";
    private const string DontShowAcs5InfoKey = "DontShowAcs5Info";


    public HomePage(AcsUserControl acsUserControl, SwitchFirmwareViewModel? firmwareViewModel = null, SwitchFirmwareControl? switchFirmwareControl = null, SCVUserControl? scvUserControl = null)
    {
        this.InitializeComponent();
        _loginOverlay = new LoginOverlayHost(
            LoginOverlay,
            LoginControlHost,
            mainContentWindow,
            true,
            () => (Effect)FindResource("DropShadowPage"));


        PopupService.Acs5InfoClosed += Acs5InfoClosedHandler;
        PopupService.LandingPageClosed += LandingPageClosedHandler;

        this.Loaded += HomePage_Loaded;
        this.Unloaded += HomePage_Unloaded;

        _acsUserControl = acsUserControl ?? throw new ArgumentNullException(nameof(acsUserControl));
        // May be null; every use below checks for it, so without a firmware view model the login
        // overlay is never shown or restored.
        _firmwareViewModel = firmwareViewModel;

        // The switch and SCV controls are stored only for models that have them, and
        // HomePage_Loaded checks the same flags before adding them.
        if (NvrModel.HasManagedSwitch)
            _switchFirmwareControl = switchFirmwareControl;

        if (NvrModel.HasScv)
            _scvUserControl = scvUserControl;


        InboxTooltip.Text = translation.AcsProDialog.GetAcsPro;
        Acs5InfoButton.Content = translation.Acs5InfoPage.Version5Info;

        WindowHelper.AdjustWelcomeHeader(
            WelcomeHeaderRow1,
            WelcomeHeaderRow2,
            TelvonexDotWelcome1,
            TelvonexDotWelcome2,
            NvrModel.ModelName,
            translation.Common.WelcomeHeader,
            LanguageUtils.Language
        );

    }


    private void HomePage_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateInboxIconVisibility();
        UpdateAcs5InfoButtonVisibility();
        AddAcsUserControl();
        if (NvrModel.HasManagedSwitch)
            AddSwitchFirmwareControl();
        if (NvrModel.HasScv)
            AddScvUserControl();

        // Subscribe to firmware view model login requested events
        if (_firmwareViewModel != null)
        {
            _firmwareViewModel.ShowLoginRequested += OnShowLoginRequested;
            _firmwareViewModel.HideLoginRequested += OnHideLoginRequested;

            // If login was already active, restore the overlay.
            if (_firmwareViewModel.IsLoginOverlayActive)
            {
                // Returning skips the Hide below, which would otherwise close an overlay the view
                // model still counts as active.
                _loginOverlay.RestoreIfHosted();
                return;
            }
            _loginOverlay.Hide();
        }
    }

    private void HomePage_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_firmwareViewModel != null)
        {
            _firmwareViewModel.ShowLoginRequested -= OnShowLoginRequested;
            _firmwareViewModel.HideLoginRequested -= OnHideLoginRequested;
        }
    }

    private void OnShowLoginRequested(object? sender, EventArgs e)
    {
        // Login requests may be raised off the UI thread, so the overlay is changed through the
        // page's dispatcher; a sender that is not a SwitchLoginUserControl is ignored.
        Dispatcher.Invoke(() =>
        {

            if (sender is SwitchLoginUserControl loginControl)
            {
                _loginOverlay.Show(loginControl);
            }

        });
    }

    private void OnHideLoginRequested(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(_loginOverlay.Hide);
    }


    private void AddAcsUserControl()
    {
        // Clearing lets a repeated Loaded rebuild the panel instead of adding the same elements
        // twice; this must run before the switch and SCV adders, because a later Clear would
        // remove them.
        contentFrame.Children.Clear();
        Grid.SetColumn(_acsUserControl, 0);
        Grid.SetRow(_acsUserControl, 0);
        contentFrame.Children.Add(_acsUserControl);
    }

    private void AddSwitchFirmwareControl()
    {
        Grid.SetColumn(_switchFirmwareControl, 0);
        Grid.SetRow(_switchFirmwareControl, 0);
        contentFrame.Children.Add(_switchFirmwareControl);
    }

    private void AddScvUserControl()
    {
        Grid.SetColumn(_scvUserControl, 0);
        Grid.SetRow(_scvUserControl, 0);
        contentFrame.Children.Add(_scvUserControl);
    }


    // --- Landing / Inbox icon ---

    private void UpdateInboxIconVisibility()
    {
        Version? version = AcsUtils.GetInstalledVersion();
        bool proPathSelected = RegistryUtils.GetCurrentUserDword(ProPathSelectedKey, false);
        bool landingPageShownbefore = RegistryUtils.GetCurrentUserDword(ProLandingPageShownKey, false);

        // Visible only for an installed version below 6.0, with the pro path unset and the landing
        // page already shown. For example, 5.4 with ProPathSelected false and ProLandingPageShown
        // true shows the icon, while 6.0 or a selected pro path hides it.
        InboxGrid.Visibility =
            (version < new Version(6, 0) && !proPathSelected && landingPageShownbefore)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    private void UpdateAcs5InfoButtonVisibility()
    {
        bool dontShowInfo = RegistryUtils.GetCurrentUserDword(DontShowAcs5InfoKey, false);
        bool proVersion = AcsUtils.IsProVersionInstalled();
        bool landingPageShownbefore = RegistryUtils.GetCurrentUserDword(ProLandingPageShownKey, false);

        // Requires ProLandingPageShown to be false while the inbox icon requires it true, so the
        // button and the icon are never visible at the same time.
        Acs5InfoButton.Visibility = (!dontShowInfo && proVersion && !landingPageShownbefore)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void LandingPageClosedHandler(object? sender, EventArgs e)
    {
        UpdateInboxIconVisibility();
    }

    private void InboxIcon_Click(object sender, MouseButtonEventArgs e)
    {
        // Clears the shown flag before opening the landing page; LandingPageClosedHandler re-reads
        // the registry afterwards, so the icon reflects whatever the flag holds then.
        RegistryUtils.SetCurrentUserDword(ProLandingPageShownKey, false);
        Dispatcher.Invoke(PopupService.ShowLandingPage);
    }

    private void Acs5InfoClosedHandler(object? sender, EventArgs e)
    {
        UpdateInboxIconVisibility();
        UpdateAcs5InfoButtonVisibility();
    }

    private void Acs5InfoButton_Click(object sender, RoutedEventArgs e)
    {
        Dispatcher.Invoke(PopupService.ShowAcs5InfoPage);
    }
}
