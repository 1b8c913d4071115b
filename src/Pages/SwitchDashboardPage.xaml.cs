/*
 * Assembles the switch dashboard from injected card controls and a switch-state view model. The
 * constructor adds the cards to contentFrame once. Each Loaded attaches the page to the view
 * model's login requests, syncs the login overlay with the current state, then activates the view
 * model; Unloaded reverses this. Login requests reach the overlay through the page's UI thread.
 */
using ZalroRia.Controls;
using ZalroRia.Controls.SwitchDashboard;
using ZalroRia.UI;
using ZalroRia.ViewModels.SwitchDashboard;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZalroRia.Pages;

public partial class SwitchDashboardPage : Page
{
    private readonly SwitchStateViewModel _switchStateViewModel;
    private readonly LoginOverlayHost _loginOverlay;

    public SwitchDashboardPage(
        FirmwareCardControl firmwareCardControl,
        SerialNumberCardControl serialNumberCardControl,
        ActivePortsCardControl activePortsCardControl,
        BitrateCardControl bitrateCardControl,
        UptimeControl uptimeControl,
        NetworkOverviewControl networkOverviewControl,
        DhcpOverviewCardControl dhcpOverviewCardControl,
        PoeUsageCardControl poeUsageCardControl,
        AllocatePowerCardControl allocatePowerCardControl,
        PoeControllerCardControl poeControllerCardControl,
        PowerRequestedCardControl powerRequestedCardControl,
        ReservedPowerCardControl reservedPowerCardControl,
        LogsCardControl logsCardControl,
        SwitchStatusControl switchStatusControl,
        SwitchStateViewModel switchStateViewModel,
        DashboardViewModel viewModel
        )
    {
        this.InitializeComponent();
        DataContext = viewModel;
        _switchStateViewModel = switchStateViewModel;
        _loginOverlay = new LoginOverlayHost(LoginOverlay, LoginControlHost, ContentPanel);


        Loaded += SwitchDashboardPage_Loaded;
        Unloaded += SwitchDashboardPage_Unloaded;

        // Cards appear in this add order, not in parameter order: power requested comes before the
        // PoE controller and allocate-power cards.
        contentFrame.Children.Add(firmwareCardControl);
        contentFrame.Children.Add(serialNumberCardControl);
        contentFrame.Children.Add(activePortsCardControl);
        contentFrame.Children.Add(bitrateCardControl);
        contentFrame.Children.Add(uptimeControl);
        contentFrame.Children.Add(networkOverviewControl);
        contentFrame.Children.Add(dhcpOverviewCardControl);
        contentFrame.Children.Add(poeUsageCardControl);
        contentFrame.Children.Add(powerRequestedCardControl);
        contentFrame.Children.Add(poeControllerCardControl);
        contentFrame.Children.Add(allocatePowerCardControl);
        contentFrame.Children.Add(reservedPowerCardControl);
        contentFrame.Children.Add(logsCardControl);
        contentFrame.Children.Add(switchStatusControl);


    }

    private void SwitchDashboardPage_Loaded(object sender, RoutedEventArgs e)
    {
        _switchStateViewModel.ShowLoginRequested += OnShowLoginRequested;
        _switchStateViewModel.HideLoginRequested += OnHideLoginRequested;

        // An authenticated switch always hides the overlay. Otherwise, an overlay the view model
        // still marks active is restored; in any other state the overlay is left as it is.
        if (_switchStateViewModel.UiState == SwitchUiState.OnlineAuthenticated)
        {
            _loginOverlay.Hide();
        }

        else if (_switchStateViewModel.IsLoginOverlayActive)
            _loginOverlay.RestoreIfHosted();

        // Activated only after the handlers are attached, so login requests raised during
        // activation already reach the page.
        _switchStateViewModel.Activate();
    }

    private void SwitchDashboardPage_Unloaded(object sender, RoutedEventArgs e)
    {
        // Deactivating before detaching means any hide request raised while deactivating still
        // reaches the overlay.
        _switchStateViewModel.Deactivate();
        _switchStateViewModel.ShowLoginRequested -= OnShowLoginRequested;
        _switchStateViewModel.HideLoginRequested -= OnHideLoginRequested;
    }

    private void OnShowLoginRequested(object? sender, EventArgs e)
    {
        // Invoke runs the change on the page's UI thread and waits for it; the sender must be the
        // SwitchLoginUserControl to show, and any other sender is ignored.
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

}
