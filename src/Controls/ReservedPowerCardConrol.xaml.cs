/*
 * Shows the reserved power card bound to the given view model, starting five-second status polling
 * when it loads.
 */
using System.Windows.Controls;
using ZalroRia.ViewModels.SwitchDashboard;
using System;
using System.Windows;

namespace ZalroRia.Controls
{
    public partial class ReservedPowerCardConrol : UserControl
    {
        public ReservedPowerCardConrol(ReservedPowerCardViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Optioneel: poll status zodra de control actief is
            Loaded += async (_, _) => await viewModel.StartPollingAsync(TimeSpan.FromSeconds(5));
            // Stopping on unload keeps polling from outliving the control.
            Unloaded += (_, _) => viewModel.StopPolling();
        }
    }
}
