/*
 * Hosts the switch firmware view and runs its view model's asynchronous initialization once the
 * control has loaded.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using ZalroRia.Utils;
using ZalroRia.ViewModels;

namespace ZalroRia.Controls;

/// <summary>
/// Interaction logic for SwitchFirmwareControl.xaml
/// </summary>
public partial class SwitchFirmwareControl : UserControl
{
    public SwitchFirmwareControl(SwitchFirmwareViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        Loaded += SwitchFirmwareControl_Loaded;

    }

    private async void SwitchFirmwareControl_Loaded(object sender, RoutedEventArgs e)
    {
        // DataContext is read again at load time, so initialization is skipped if it no longer
        // holds a SwitchFirmwareViewModel.
        if (DataContext is SwitchFirmwareViewModel viewModel)
        {
            await viewModel.InitializeAsync();
        }

    }
}
