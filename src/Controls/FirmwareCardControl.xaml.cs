/*
 * Binds a firmware card to the given view model and asks it for a throttled refresh on each Loaded
 * event; nothing is stopped when the control unloads.
 */
using System;
using System.Windows.Controls;
using ZalroRia.ViewModels.SwitchDashboard;
using System.Windows;

namespace ZalroRia.Controls
{
    /// <summary>
    /// Interaction logic for FirmwareCardControl.xaml
    /// </summary>
    public partial class FirmwareCardControl : UserControl
    {
        public FirmwareCardControl(FirmwareCardViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Load initial data once
            Loaded += async (_, __) => await viewModel.ThrottleRefreshAsync();
        }
    }
}
