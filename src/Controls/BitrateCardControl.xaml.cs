/*
 * Shows a bitrate card bound to the given view model, starting its polling at 5-second intervals
 * when the control loads and stopping it when the control unloads. Start-up runs fire-and-forget
 * from the Loaded handler, and any exception it throws is caught and logged as a warning instead
 * of being shown to the user.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZalroRia.Utils;
using ZalroRia.ViewModels.SwitchDashboard;

namespace ZalroRia.Controls
{
    /// <summary>
    /// Interaction logic for BitrateCardControl.xaml
    /// </summary>
    public partial class BitrateCardControl : UserControl
    {
        private readonly BitrateCardViewModel _viewModel;

        public BitrateCardControl(BitrateCardViewModel viewModel)
        {
            InitializeComponent();

            // Rejecting null here lets the Loaded and Unloaded handlers use the field without
            // checks.
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = _viewModel;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _ = StartPollingSafeAsync();
        }

        private async Task StartPollingSafeAsync()
        {
            try
            {
                await _viewModel.StartPollingAsync(TimeSpan.FromSeconds(5));
            }
            catch
            {
                // Behind-the-scenes logging policy: do not surface MessageBox for hardware interactions
                Log.Warn("Failed to start polling for bitrate data.");
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _viewModel.StopPolling();
        }
    }
}
