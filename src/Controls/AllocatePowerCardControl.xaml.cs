using System;
using System.Windows.Controls;
using ZalroRia.ViewModels.SwitchDashboard;

namespace ZalroRia.Controls
{
    /// <summary>
    /// Interaction logic for AllocatePowerCardControl.xaml
    /// </summary>
    public partial class AllocatePowerCardControl : UserControl
    {

        public AllocatePowerCardControl(AllocatePowerCardViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Subscribe to Loaded/Unloaded to start/stop polling like the AllocatePower view
            Loaded += async (_, __) => await viewModel.StartPollingAsync(TimeSpan.FromSeconds(5));
            // Loaded can fire again each time the card is shown, so this pairing stops and later
            // restarts the 5-second poll.
            Unloaded += (_, __) => viewModel.StopPolling();
        }

    }
}
