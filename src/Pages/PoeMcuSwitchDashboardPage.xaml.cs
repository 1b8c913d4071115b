/*
 * Hosts the PoE MCU dashboard and ties its view model's lifetime to the page: the first Loaded
 * starts the view model, and Unloaded disposes it.
 */
using ZalroRia.PoeMcu.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZalroRia.Pages;

public partial class PoeMcuSwitchDashboardPage : Page
{
    private readonly PoeMcuViewModel _viewModel;
    private bool _started;

    public PoeMcuSwitchDashboardPage(PoeMcuViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        Loaded += PoeMcuSwitchDashboardPage_Loaded;
        Unloaded += PoeMcuSwitchDashboardPage_Unloaded;
    }

    private async void PoeMcuSwitchDashboardPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again after navigation, and this flag keeps StartAsync from running a
        // second time.
        if (_started)
        {
            return;
        }

        _started = true;

        try
        {
            // Only cancellation during start is swallowed; other exceptions are not caught here.
            await _viewModel.StartAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void PoeMcuSwitchDashboardPage_Unloaded(object sender, RoutedEventArgs e)
    {
        _viewModel.Dispose();
    }
}
