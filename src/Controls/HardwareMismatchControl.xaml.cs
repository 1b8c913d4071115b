/*
 * Shows the hardware mismatches read from the SCV log and lets the user either close the window or
 * accept the mismatches once an acknowledgement box is ticked. The constructor fills labels from
 * AppInfo.Translation. When the detected installed version reports the 2.6.0 log format, the
 * manufacturer and model column headers become status and serial-number headers. It then binds the
 * loaded mismatch list. Accepting stores the validation result for the current user before closing
 * the hosting window, while closing alone stores nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZalroRia.Utils;
using ZalroRia.Configuration;
using ZalroRia.DataModels;

namespace ZalroRia.Controls
{
    public partial class HardwareMismatchControl : System.Windows.Controls.UserControl
    {
        private readonly Translations translation = AppInfo.Translation;

        public HardwareMismatchControl()
        {
            InitializeComponent();
            InitializeStrings();
            LoadMismatchesFromLog();
        }

        private void InitializeStrings()
        {
            Header.Text = translation.ScvControl.MismatchHeader;
            InfoText.Text = translation.ScvControl.InfoText;
            TabComponent.Text = translation.ScvControl.TabComponent;
            CloseButton.Content = translation.Common.Close;
            AcceptButton.Content = translation.Common.Accept;
            CheckBoxAcknowledge.Content = translation.ScvControl.HardwareAcknowledge;

            // Check SCV version to adjust table headers
            var scvVersion = Utils.ScvVersionManager.DetectInstalledVersion();
            // A null detection result falls through to the detailed headers, because the
            // null-conditional comparison is then false.
            if (scvVersion?.LogFormat == DataModels.ScvLogFormat.Scv2_6_0)
            {
                // SCV 2.6.0: status and serial number columns only
                TabManufacturer.Text = translation.ScvControl.TabStatus;
                TabManufacturerGuide.Text = "";
                TabManufacturerGuide.Visibility = System.Windows.Visibility.Collapsed;
                // The component column gets a fixed width only in this layout; the other branch
                // keeps whatever width the markup gives it.
                ColumnComponent.Width = 210;

                TabModel.Text = translation.ScvControl.TabSerialNumber;
                TabModelGuide.Text = "";
                TabModelGuide.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                // Other SCV versions: detailed format
                TabManufacturer.Text = translation.ScvControl.TabManufacturer;
                TabManufacturerGuide.Text = translation.ScvControl.TabGuide;

                TabModel.Text = translation.ScvControl.TabModel;
                TabModelGuide.Text = translation.ScvControl.TabGuide;
            }
        }

        private void LoadMismatchesFromLog()
        {
            try
            {
                var mismatches = ScvFileUtils.LoadMismatchesFromLog();
                ListDetectedComponents.ItemsSource = mismatches;
            }
            catch (Exception ex)
            {
                UIManager.MessageBox(
                    $"Error loading the mismatches: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    CustomMessageBoxWindow.MessageBoxIcon.Error,
                    false,
                    false,
                    false);
                // Binding an empty list after the error box leaves the list visibly empty instead
                // of without any source.
                ListDetectedComponents.ItemsSource = new List<Mismatch>();
            }
        }
        private void CheckBoxAcknowledge_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate (null) state counts as unchecked
            // and Accept is enabled only for a definite tick.
            AcceptButton.IsEnabled = CheckBoxAcknowledge.IsChecked ?? false;
        }

        private void CloseWindow()
        {
            // GetWindow returns null when the control is not hosted in a window, and then nothing
            // is closed.
            var parentWindow = Window.GetWindow(this);
            parentWindow?.Close();
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both values are written before the window closes; if either write throws, the
                // error is only logged and the window stays open.
                RegistryUtils.SetCurrentUserString("ScvLastValidationState", "ValidationPassed");
                RegistryUtils.SetCurrentUserDword("ScvValidationCompleted", true);
                // Close the window
                CloseWindow();
            }
            catch (Exception ex)
            {
                Log.Error($"Error setting validation state: {ex.Message}");
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Close the window
                CloseWindow();
            }
            catch (Exception ex)
            {
                Log.Error($"Error closing window: {ex.Message}");
            }
        }
    }
}
