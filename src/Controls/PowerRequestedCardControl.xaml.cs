/*
 * Binds the power-requested card to its view model, starting polling every 5 seconds on load and
 * stopping it on unload.
 */
using System;
using System.Windows.Controls;
using ZalroRia.ViewModels.SwitchDashboard;

namespace ZalroRia.Controls
{
    /// <summary>
    /// Interaction logic for PowerRequestedCardControl.xaml
    /// </summary>
    public partial class PowerRequestedCardControl : UserControl
    {
        public PowerRequestedCardControl(PowerRequestedCardViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Start polling when loaded
            Loaded += async (_, __) => await viewModel.StartPollingAsync(TimeSpan.FromSeconds(5));
            // Pairing this stop with the start made on load keeps an unloaded card from requesting
            // further polling.
            Unloaded += (_, __) => viewModel.StopPolling();
        }
    }
}
