/*
 * Acts as the application's main shell window. The constructor checks the injected services and
 * sizes the window to the screen's work area. It then applies a theme, sets the translated menu
 * labels and shows or hides menu buttons from the admin check, the install checks and NvrModel
 * flags. Navigation works by placing a page object into MainAppFrame. The home page appears only
 * after the Loaded handler finishes its optional update check. Closing the window stores its name
 * in the application properties.
 */
using ZalroRia.AcsBackupTool;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.Pages;
using ZalroRia.Utils;
using ZalroRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static ZalroRia.Configuration.AppInfo;

namespace ZalroRia;

public partial class MainAppWindow : Window
{
    private readonly DataModels.Translations translation = Translation;
    private readonly HomePage _homePage;
    private readonly AutoUpdateViewModel _autoUpdateViewModel;
    private readonly IServiceProvider _serviceProvider;
    private readonly IThemeManager _themeManager;
    private BackupToolPage? _backupToolPage;

    public MainAppWindow(AutoUpdateViewModel autoUpdateViewModel, HomePage homePage, 
        IServiceProvider serviceProvider, IThemeManager themeManager)
    {
        InitializeComponent();
        _autoUpdateViewModel = autoUpdateViewModel ?? throw new ArgumentNullException(nameof(autoUpdateViewModel));
        _homePage = homePage ?? throw new ArgumentNullException(nameof(homePage));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _themeManager = themeManager ?? throw new ArgumentNullException(nameof(themeManager));

        // This runs after InitializeComponent, so the Width, Height and minimum sizes it clamps
        // are already set.
        FitWindowToWorkArea();
        
        // Apply light theme by default for the main application window
        _themeManager.ApplyWindowsThemeOrDefault(AppTheme.Light);
        
        NvrModel.VerifyModelAndShowMessage();

        // Setting translation
        HomeMenu.Text = translation.Common.Home;
        BackupToolMenu.Text = translation.AcsBackupTool.BackupToolMenu;
        SwitchMenu.Text = translation.SwitchControl.Switch;
        PoeMcuSwitchDashboardMenu.Text = translation.SwitchDashBoard.BuiltInPoeMenu;
        SupportMenu.Text = translation.SupportPage.Support;
        SettingsMenu.Text = translation.SettingsPage.SettingsTitle;
        AboutMenu.Text = translation.Common.About;
        LicenseAgreement.Text = translation.Common.LicenseAgreement;
        AboutVersion.Text = "Version: " + AppInfo.CurrentVersion?.ToString();
        // The backup tool page is resolved only when all three checks pass. Otherwise
        // _backupToolPage stays null and its button is collapsed, which the null-forgiving access
        // in AcsBackupTool_Click depends on.
        if (!AdminUtils.IsUserAdminGroup() || !AcsUtils.IsAcsInstalled() || !AcsUtils.IsFullInstall())
        {
            AcsBackupToolMenu_Button.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Initialize BackupToolPage
            _backupToolPage = _serviceProvider.GetRequiredService<BackupToolPage>();
        }

        // These two blocks only ever make buttons visible; nothing in this constructor hides them.
        if (NvrModel.SupportMacFiltering)
        {
            SwitchMenu_Button.Visibility = Visibility.Visible;
        }

        if (NvrModel.HasPoeManagedSwitch && AdminUtils.IsUserAdminGroup())
        {
            PoeMcuSwitchDashboardMenu_Button.Visibility = Visibility.Visible;
        }

        CommonUtils.RemoveBackEntry(MainAppFrame);
        Loaded += MainAppWindow_Loaded;
    }

    /// <summary>
    /// As an async void event handler, this leaves MainAppFrame empty until the update check
    /// returns, because the home page is assigned only after the await.
    /// </summary>
    private async void MainAppWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Check for updates only if AlwaysCheckForUpdates is true
        if (_autoUpdateViewModel.AlwaysCheckForUpdates)
        {
            await PerformUpdateCheckAsync();
        }
        MainAppFrame.Content = _homePage;
    }

    private async Task PerformUpdateCheckAsync()
    {
        // The update popup is shown only when the check returns true.
        if (await _autoUpdateViewModel.CheckForUpdatesAsync(false))
        {
            PopupService.ShowAutoUpdatePopup(_autoUpdateViewModel);
        }
    }

    // Hide version popup
    private void HideVersion_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only the first press of a click sequence hides the popup; the second press of a double
        // click (ClickCount 2) does nothing.
        if (e.ClickCount == 1)
        {
            VerNrPopUp.Visibility = Visibility.Hidden;
        }
    }

    private void CloseVerNrPopUp_Click(object sender, RoutedEventArgs e)
    {
        VerNrPopUp.Visibility = Visibility.Hidden;
    }

    private void HomeButton_Click(object sender, RoutedEventArgs e)
    {
        MainAppFrame.Content = _homePage;
    }

    private void SwitchButton_Click(object sender, RoutedEventArgs e)
    {
        // A page is resolved from the service provider on each click, so whether the same instance
        // is reused depends on how it is registered.
        MainAppFrame.Content = _serviceProvider.GetRequiredService<SwitchDashboardPage>();
    }

    private void PoeMcuSwitchDashboardButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicking again while the PoE dashboard is already displayed leaves the current page
        // alone instead of resolving another one.
        if (MainAppFrame.Content is PoeMcuSwitchDashboardPage)
        {
            return;
        }
        MainAppFrame.Content = _serviceProvider.GetRequiredService<PoeMcuSwitchDashboardPage>();
    }

    private void AcsBackupTool_Click(object sender, RoutedEventArgs e)
    {
        // This can only be reached when the button is visible, which is exactly when the
        // constructor assigned _backupToolPage.
        MainAppFrame.Content = _backupToolPage!;
    }

    private void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        MainAppFrame.Content = _serviceProvider.GetRequiredService<Pages.SupportPage>();
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        MainAppFrame.Content = _serviceProvider.GetRequiredService<Pages.SettingsPage>();
    }

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        VerNrPopUp.Visibility = Visibility.Visible;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // This ends the whole application, not just this window.
        Application.Current.Shutdown();
    }

    private void Max_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    // Move window
    private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    // To view license agreement
    private void LicenseHyperlink_Click(object sender, RoutedEventArgs e)
    {
        // ProjectPath is joined without a separator, so it must end with a backslash for this path
        // to resolve.
        string path = ProjectPath + @"Resources\LicenseAgreements\ArtLicenseAgreement.txt";
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch
        {
            // Any exception from Process.Start lands here, such as a missing file or no program
            // registered for .txt.
            UIManager.MessageBox("License agreement file is not available.", translation.Common.Information, MessageBoxButton.OK,
                CustomMessageBoxWindow.MessageBoxIcon.Information, false, false, false);
            return;
        }
    }

    /// <summary>
    /// Clamps the window to the work area and centres it, but only when it is too wide or too tall;
    /// a window that already fits keeps its position. For example, a 1200x900 window in a 1280x680
    /// work area whose top is at 40 becomes 1200x680, with Left = (1280-1200)/2+0 = 40 and Top =
    /// 0+40 = 40.
    /// </summary>
    private void FitWindowToWorkArea()
    {
        double workAreaWidth = SystemParameters.WorkArea.Width;
        double workAreaHeight = SystemParameters.WorkArea.Height;

        if (Width <= workAreaWidth && Height <= workAreaHeight)
        {
            return;
        }

        // The minimums are lowered first; otherwise WPF would keep Width or Height at MinWidth or
        // MinHeight and the window would still overflow.
        MinWidth = Math.Min(MinWidth, workAreaWidth);
        MinHeight = Math.Min(MinHeight, workAreaHeight);
        Width = Math.Min(Width, workAreaWidth);
        Height = Math.Min(Height, workAreaHeight);
        Left = ((workAreaWidth - Width) / 2) + SystemParameters.WorkArea.Left;
        Top = ((workAreaHeight - Height) / 2) + SystemParameters.WorkArea.Top;
    }

    protected override void OnClosed(EventArgs e)
    {

        // This is set before base.OnClosed raises Closed, so handlers of that event can already
        // read it.
        Application.Current.Properties["ClosedWindowName"] = "MainAppWindow";
        base.OnClosed(e);
    }
}
