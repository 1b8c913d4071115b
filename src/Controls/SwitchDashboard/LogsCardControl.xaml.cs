/*
 * Binds the logs card to its view model and asks it to refresh its data whenever the control
 * loads.
 */
using ZalroRia.ViewModels.SwitchDashboard;
using System.Windows;
using System.Windows.Controls;

namespace ZalroRia.Controls.SwitchDashboard
{
    /// <summary>
    /// Interaction logic for LogsCardControl.xaml
    /// </summary>
    public partial class LogsCardControl : UserControl
    {
        public LogsCardControl(LogsCardViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Runs on every Loaded, so showing the card again fetches fresh data.
            Loaded += async (_, _) => await viewModel.RefreshDataAsync();
        }
    }
}
