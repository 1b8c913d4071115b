using System.Windows.Controls;
using ZalroRia.ViewModels.SwitchDashboard;

namespace ZalroRia.Controls;

/// <summary>
/// Interaction logic for SerialNumberCardControl.xaml
/// </summary>
public partial class SerialNumberCardControl : UserControl
{
    public SerialNumberCardControl(SerialNumberCardViewModel viewModel)
    {
        InitializeComponent();
        // Loaded may fire again when the card is shown again, so each showing calls
        // ThrottleRefreshAsync.
        DataContext = viewModel;

        // Load initial data once
        Loaded += async (_, __) => await viewModel.ThrottleRefreshAsync();
    }
}
