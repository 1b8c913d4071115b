/*
 * A view that only builds its XAML and uses the injected update view model as its binding source.
 */
using System.Windows;
using System.Windows.Controls;
using ZalroRia.ViewModels;

namespace ZalroRia.Controls
{
    /// <summary>
    /// Interaction logic for AutoUpdateUserControl.xaml
    /// </summary>
    public partial class AutoUpdateUserControl : UserControl
    {
        public AutoUpdateUserControl(AutoUpdateViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
