/*
 * Hosts the active-ports card and ties its view model's polling, started with a five-second
 * TimeSpan, to when the control is loaded and unloaded.
 */
using ZalroRia.ViewModels.SwitchDashboard;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZalroRia.Controls.SwitchDashboard
{
    /// <summary>
    /// Interaction logic for ActivePortsCardControl.xaml
    /// </summary>
    public partial class ActivePortsCardControl : UserControl
    {
        public ActivePortsCardControl(ActivePortsCardViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Loaded can fire again after Unloaded, so polling restarts each time the card
            // re-enters the visual tree.
            Loaded += async (s, e) => await viewModel.StartPollingAsync(TimeSpan.FromSeconds(5));
            Unloaded += (s, e) => viewModel.StopPolling();
        }
    }
}
