using System;
using System.Windows.Controls;
using ZalroRia.ViewModels.SwitchDashboard;

namespace ZalroRia.Controls
{
    /// <summary>
    /// Interaction logic for PoeUsageCardControl.xaml
    /// </summary>
    public partial class PoeUsageCardControl : UserControl
    {
        public PoeUsageCardControl(PoeUsageCardViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Start polling when loaded (PoE Usage page behavior)
            Loaded += async (_, __) => await viewModel.StartPollingAsync(TimeSpan.FromSeconds(5));
            // Stops the poll when the card is hidden; a later Loaded starts a new 5-second poll.
            Unloaded += (_, __) => viewModel.StopPolling();
        }
    }
}
