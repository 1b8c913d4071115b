/*
 * Binds the network overview card to its view model and triggers a throttled refresh whenever the
 * control raises Loaded, with no unload handling or periodic polling here.
 */
using System.Windows;
using System.Windows.Controls;
using ZalroRia.ViewModels.SwitchDashboard;

namespace ZalroRia.Controls
{
    /// <summary>
    /// Interaction logic for NetworkOverviewControl.xaml
    /// </summary>
    public partial class NetworkOverviewControl : UserControl
    {
        public NetworkOverviewControl(NetworkOverviewViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Load initial data once
            Loaded += async (_, __) => await viewModel.ThrottleRefreshAsync();
        }
    }
}
