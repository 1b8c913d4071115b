/*
 * Displays reserved power through its view model, starting 5-second polling each time the control
 * loads.
 */
using System;
using System.Windows.Controls;
using ZalroRia.ViewModels.SwitchDashboard;

namespace ZalroRia.Controls
{
    /// <summary>
    /// Interaction logic for ReservedPowerCardControl.xaml
    /// </summary>
    public partial class ReservedPowerCardControl : UserControl
    {
        public ReservedPowerCardControl(ReservedPowerCardViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Start polling when loaded
            Loaded += async (_, __) => await viewModel.StartPollingAsync(TimeSpan.FromSeconds(5));
            // This stop is the counterpart of the start made in the Loaded handler.
            Unloaded += (_, __) => viewModel.StopPolling();
        }
    }
}
