using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalroRia.ViewModels.SwitchDashboard;

namespace ZalroRia.Controls
{
    /// <summary>
    /// Interaction logic for PoeControllerCardControl.xaml
    /// </summary>
    public partial class PoeControllerCardControl : UserControl
    {
        /// <summary>
        /// Refreshes on every Loaded and has no Unloaded handler, so there is no polling to stop.
        /// </summary>
        public PoeControllerCardControl(PoeControllerCardViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Kick off initial refresh when the control is loaded.
            Loaded += async (_, __) => await viewModel.RefreshDataAsync();
        }

        // Commit selection when the user clicks a ComboBox item
        private void ComboBoxItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is ComboBoxItem item)
            {
                // Only items whose DataContext is a string are committed here; any other click
                // falls through to the ComboBox.
                var selectedValue = item.DataContext as string;
                if (selectedValue is not null && DataContext is PoeControllerCardViewModel vm)
                {
                    e.Handled = true; // Prevent ComboBox from canceling the selection
                    vm.HandleComboBoxPreview(selectedValue); // Ensure update is applied
                }
            }

        }

        /// <summary>
        /// With the key handler below, this leaves a mouse click on an item as the only way to
        /// change the selection.
        /// </summary>
        private void ComboBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true; // Completely block mouse wheel
        }

        private void ComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = true; // Completely block keyboard changes
        }

    }
}
