/*
 * A view that binds to an injected view model. It refreshes the view model each time the control
 * loads and disposes it when the dispatcher starts shutting down.
 */
using System.Windows;
using System.Windows.Controls;
using ZalroRia.ViewModels;

namespace ZalroRia.Controls;

public partial class AcsUserControl : UserControl
{
    private readonly AcsUserControlViewModel _viewModel;

    public AcsUserControl(AcsUserControlViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = _viewModel;

        Loaded += OnLoaded;
        Dispatcher.ShutdownStarted += OnDispatcherShutdown;
    }

    /// <summary>
    /// Loaded can fire again whenever the control re-enters the visual tree, and each time triggers
    /// a fresh refresh.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.RefreshAsync();
    }

    private void OnDispatcherShutdown(object? sender, System.EventArgs e)
    {
        // Handlers are detached before disposal, so no later Loaded event reaches the disposed
        // view model.
        Dispatcher.ShutdownStarted -= OnDispatcherShutdown;
        Loaded -= OnLoaded;
        _viewModel.Dispose();
    }
}
