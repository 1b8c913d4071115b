/*
 * Displays switch state by setting the supplied view model as DataContext; the control adds no
 * loading, polling or event handling of its own.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using ZalroRia.Utils;
using ZalroRia.ViewModels.SwitchDashboard;

namespace ZalroRia.Controls;

/// <summary>
/// Interaction logic for SwitchStatusControl.xaml
/// </summary>
public partial class SwitchStatusControl : UserControl
{
    public SwitchStatusControl(SwitchStateViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

}
