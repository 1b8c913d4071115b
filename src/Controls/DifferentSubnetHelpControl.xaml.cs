/*
 * Shows step-by-step help for reaching a device on another subnet, filling two step lists, one per
 * cabling scenario, from the current translations. The constructor stores the switch address,
 * makes the control its own DataContext, loads the XAML and then builds both lists; because they
 * are ObservableCollections, bound views pick up the added rows. The buttons open the system
 * network settings, raise CloseRequested and close the host window, or expand and collapse a
 * scenario's details by swapping the body's visibility and the chevron icon.
 */
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'AppInfo.CurrentUIFont' is unsupported on: 'ios', 'android'

using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Utils;
using Microsoft.Win32;

namespace ZalroRia.Controls
{
    /// <summary>
    /// One numbered row in a scenario list; BoldPart stays null for steps without an emphasized
    /// lead-in.
    /// </summary>
    public class StepItem
    {
        public string Label { get; set; }        // e.g. "1.", "3a."
        public string BoldPart { get; set; }     // bold part inside the AND sentence
        public string Text { get; set; }         // normal part of the AND sentence
    }

    public partial class DifferentSubnetHelpControl : UserControl
    {
        private readonly Translations _translation = AppInfo.Translation;

        public string LocalIp { get; }
        public string LocalMask { get; }
        public string SwitchIp { get; }
        public string LocalSubnetCidr { get; }
        public string SwitchSubnetCidr { get; }

        public ObservableCollection<StepItem> StepsA { get; } = new ObservableCollection<StepItem>();
        public ObservableCollection<StepItem> StepsB { get; } = new ObservableCollection<StepItem>();

        // Request the host window to close
        public event EventHandler<bool> CloseRequested;

        public DifferentSubnetHelpControl(string localIp, string localMask, string switchIp)
        {
            // Only the switch address is stored; a blank value is replaced before the steps are
            // built, since step 1 of scenario A embeds it.
            SwitchIp = OrUnknown(switchIp);
            DataContext = this;

            InitializeComponent();
            BuildStepsScenarioA();
            BuildStepsScenarioB();
        }

        /// <summary>
        /// Blank means null, empty or whitespace only; for example "  " becomes the translated
        /// Unknown label.
        /// </summary>
        private string OrUnknown(string value) =>
            string.IsNullOrWhiteSpace(value) ? _translation.Common.Unknown : value;

        // Scenario A: camera -> PC (one cable, eg switch -> PC)
        private void BuildStepsScenarioA()
        {
            WrongSubnetHelp help = _translation.WrongSubnetHelp;

            // Clearing first makes a rebuild replace the five rows instead of appending to them.
            StepsA.Clear();
            // The translated step is a format string whose first placeholder receives SwitchIp,
            // either the switch address or the Unknown label.
            StepsA.Add(new StepItem { Label = "1.  ", Text = string.Format(help.ScenarioA_Step1_WithIp, SwitchIp) });
            StepsA.Add(new StepItem { Label = "2.  ", Text = help.ScenarioA_Step2 });
            StepsA.Add(new StepItem { Label = "3a. ", BoldPart = help.ScenarioIfDhcpEnabled_Bold,  Text = help.ScenarioA_Step3a_Text });
            // Step 3b uses the same bold part and text as scenario B's step 1b, so one translation
            // change alters both.
            StepsA.Add(new StepItem { Label = "3b. ", BoldPart = help.ScenarioIfDhcpDisabledBold,    Text = help.ScenarioAB_StepB_Text });
            StepsA.Add(new StepItem { Label = "4.  ", Text = help.ScenarioA_Step4 });
        }

        // Scenario B: PC -> camera (two cables, ie PC->switch->camera)
        private void BuildStepsScenarioB()
        {
            WrongSubnetHelp help = _translation.WrongSubnetHelp;

            StepsB.Clear();
            StepsB.Add(new StepItem { Label = "1a. ", BoldPart = help.ScenarioIfDhcpEnabled_Bold,  Text = help.ScenarioB_Step1a_Text });
            StepsB.Add(new StepItem { Label = "1b. ", BoldPart = help.ScenarioIfDhcpDisabledBold,    Text = help.ScenarioAB_StepB_Text });
        }

        // Buttons
        private void OpenNetworkSettings_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is needed because ms-settings: is a URI handled by the shell, not an
            // executable file.
            try
            {
                _ = Process.Start(new ProcessStartInfo("ms-settings:network")
                { UseShellExecute = true});
            }
            catch
            {
                // If the Settings URI can't be launched, fall back to the classic network
                // connections panel; a second failure is only logged and not rethrown.
                try
                {
                    _ = Process.Start(new ProcessStartInfo("ncpa.cpl")
                    { UseShellExecute = true});
                }
                catch (Exception ex)
                {
                    Log.Error($"Failed to open network settings: {ex.Message}");
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Subscribers hear the request before the window closes; the close is skipped when the
            // control has no host window.
            CloseRequested?.Invoke(this, true);
            Window.GetWindow(this)?.Close();
        }

        // Expand/collapse scenario details
        private void ToggleDetails_OnInvoke(object sender, RoutedEventArgs e)
        {
            // Determine which scenario triggered this
            if (sender is FrameworkElement element &&
                element.Tag is string scenario)
            {
                // Tag must be exactly "A" or "B"; other tags, or a sender that is not a
                // FrameworkElement, are ignored.
                switch (scenario)
                {
                    case "A":
                        ToggleDetails(TextScenarioA, MoreDetailsChevronScenarioA);
                        break;
                    case "B":
                        ToggleDetails(TextScenarioB, MoreDetailsChevronScenarioB);
                        break;
                }
            }
        }

        private void ToggleDetails(FrameworkElement body, Telvonex.UI.Components.Controls.IconButton chevron)
        {
            // Only Collapsed counts as closed, so a Hidden body is treated as open and collapsed.
            // An up chevron marks an open body; FindResource throws if the key isn't in scope.
            var wasCollapsed = body.Visibility == Visibility.Collapsed;
            body.Visibility = wasCollapsed ? Visibility.Visible : Visibility.Collapsed;
            chevron.IconTemplate = (ControlTemplate)FindResource(
                wasCollapsed ? "Telvonex.Icons.Arrow.Chevron.Up" : "Telvonex.Icons.Arrow.Chevron.Down");
        }
    }
}
