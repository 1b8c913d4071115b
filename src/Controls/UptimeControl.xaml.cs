using System.Windows;
using System.Windows.Controls;
using ZalroRia.Utils;
using ZalroRia.ViewModels.SwitchDashboard;

namespace ZalroRia.Controls;

/// <summary>
/// Interaction logic for UptimeControl.xaml
/// </summary>
public partial class UptimeControl : UserControl
{
    public UptimeControl(UptimeCardViewModel viewModel)
    {
        InitializeComponent();
        // Loaded may fire again when the card is shown again, so each showing calls
        // ThrottleRefreshAsync.
        DataContext = viewModel;

        // Load initial data once
        Loaded += async (_, __) => await viewModel.ThrottleRefreshAsync();
    }
}
