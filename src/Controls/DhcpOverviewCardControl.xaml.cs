using System;
using System.Windows.Controls;
using ZalroRia.ViewModels.SwitchDashboard;

namespace ZalroRia.Controls
{
    /// <summary>
    /// Interaction logic for DhcpOverviewCardControl.xaml
    /// </summary>
    public partial class DhcpOverviewCardControl : UserControl
    {
        public DhcpOverviewCardControl(DhcpOverviewViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Start polling when loaded (mimics page behavior)
            Loaded += async (_, __) => await viewModel.StartPollingAsync(TimeSpan.FromSeconds(5));
            // Ends the 5-second poll started on Loaded, so the card does not poll while it is not
            // shown.
            Unloaded += (_, __) => viewModel.StopPolling();
        }
           
    }
}
