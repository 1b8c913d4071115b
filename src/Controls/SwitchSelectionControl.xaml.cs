/*
 * Lets the user pick a switch IP from a list of candidates, reports the choice to its host through
 * CloseRequested, and then closes the window that contains it. Initialize must be called after
 * construction. It fills Ips with one entry per distinct address, flags whether each is the
 * last-known switch and whether it shares a subnet with a local interface, and preselects one.
 * Select, Continue and Cancel each raise CloseRequested with a different outcome before closing
 * the host window. Select also records a telemetry event.
 */
using ZalroRia.SwitchUtils.Interfaces;
using System.Net;
using ZalroRia.Telemetry;
using ZalroRia.Utils;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalroRia.Controls
{
    public partial class SwitchSelectionControl : UserControl
    {
        private readonly ITelemetryService _telemetry;

        // ← Events instead of accessing parent window
        public event EventHandler<SwitchSelectionResult>? CloseRequested;

        /// <summary>
        /// Registered to bind two-way by default, so a binding on SelectedIp pushes both the
        /// preselection and the user's pick back to its source without setting Mode.
        /// </summary>
        public static readonly DependencyProperty SelectedIpProperty =
            DependencyProperty.Register(nameof(SelectedIp), typeof(string), typeof(SwitchSelectionControl),
                new FrameworkPropertyMetadata(default(string), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public string SelectedIp
        {
            get => (string)GetValue(SelectedIpProperty);
            set => SetValue(SelectedIpProperty, value);
        }

        public ObservableCollection<IpEntry> Ips { get; } = new();

        // ← Constructor requires dependency injection
        public SwitchSelectionControl(ITelemetryService telemetryService)
        {
            InitializeComponent();
            _telemetry = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
            DataContext = this;
        }

        public void Initialize(string[] ips, string? lastKnownIp = null)
        {
            Ips.Clear();
            // A null array is treated as empty, which leaves Ips empty and SelectedIp null.
            ips ??= Array.Empty<string>();

            // Case-insensitive Distinct keeps the first spelling of each address and drops later
            // duplicates.
            foreach (var ip in ips.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                bool isSameSubnet = false;
                // Strings that do not parse as IP addresses are still listed, but always with
                // IsSameSubnet false.
                if (System.Net.IPAddress.TryParse(ip, out var parsedIp))
                {
                    // A failed subnet resolution is surfaced as false.
                    var (localAddress, subnetMask, _) = Utils.NetworkUtils.ResolveSubnetContext(
                        "Internal Switch Uplink", parsedIp);
                    if (localAddress != null)
                    {
                        isSameSubnet = Utils.NetworkUtils.AreOnSameSubnet(localAddress, parsedIp, subnetMask);
                    }
                }

                // The last-known match ignores case, and a null lastKnownIp matches no entry.
                Ips.Add(new IpEntry(
                    ip,
                    string.Equals(ip, lastKnownIp, StringComparison.OrdinalIgnoreCase),
                    isSameSubnet));
            }

            // Default to the last-known switch when it is also reachable
            // on our current subnet.
            //
            // Fallback chain:
            //   1. last-known AND same-subnet   → preferred
            //   2. any same-subnet              → first-use default
            //   3. last-known                   → legacy behaviour
            //   4. first in list                → no useful candidates
            var preselectedIp =
                   Ips.FirstOrDefault(e => e.IsLastKnown && e.IsSameSubnet)?.Address
                ?? Ips.FirstOrDefault(e => e.IsSameSubnet)?.Address
                ?? Ips.FirstOrDefault(e => e.IsLastKnown)?.Address
                ?? Ips.FirstOrDefault()?.Address;

            // For example, with A, B and C, where B is last-known but on another subnet and C is
            // on the same subnet, rule 1 finds nothing and rule 2 picks C.
            SelectedIp = preselectedIp;
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            // With no list selection, SelectedIp keeps its preselected value, so the click still
            // reports that address.
            if (IpList.SelectedItem is IpEntry selectedEntry)
            {
                SelectedIp = selectedEntry.Address;
            }

            // ← Track the user's selection, split by subnet relation and by
            // whether it was the previously-saved switch.
            if (_telemetry != null && IpList.SelectedItem is IpEntry selectedEntry2)
            {
                var sameSubnet = selectedEntry2.IsSameSubnet;
                var lastKnown = selectedEntry2.IsLastKnown;
                _telemetry.SetTelemetryRecord(
                    _telemetry.CreateTelemetryRecord(
                        TelemetryCategory.SwitchSelection,
                        "SwitchPickSelected",
                        new TelemetryProperties
                        {
                            { TelemetryProperty.SelectedIp, selectedEntry2.Address },
                            { TelemetryProperty.IsLastKnown, lastKnown.ToString() },
                            { TelemetryProperty.IsSameSubnet, sameSubnet.ToString() },
                            { TelemetryProperty.SwitchSubnetRelation,
                                sameSubnet ? "SameSubnet" : "DifferentSubnet" },
                            { TelemetryProperty.SwitchSelectionKind,
                                lastKnown ? "LastKnown" : "NotLastKnown" },
                        }));
            }

            // When Ips was empty, SelectedIp stays null here and the outcome is NoSelectionMade.
            var hasSelection = !string.IsNullOrEmpty(SelectedIp);

            CloseRequested?.Invoke(this, new SwitchSelectionResult
            {
                Outcome = hasSelection
                    ? SwitchSelectionOutcome.Selected
                    : SwitchSelectionOutcome.NoSelectionMade,
                SelectedIp = hasSelection ? SelectedIp : null
            });
            // The window is closed only after the event, so handlers run while it is still open.
            CloseHostWindow();
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, new SwitchSelectionResult
            {
                Outcome = SwitchSelectionOutcome.ContinueSearching
            });
            CloseHostWindow();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, new SwitchSelectionResult
            {
                Outcome = SwitchSelectionOutcome.Cancelled
            });
            CloseHostWindow();
        }

        private void IpList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click takes the Select path, so it raises the same event, records the same
            // telemetry and closes the window.
            Select_Click(sender, e);
        }

        private void CloseHostWindow()
        {
            // GetWindow returns null when the control is not inside a window, and then nothing is
            // closed.
            var hostWindow = Window.GetWindow(this);
            hostWindow?.Close();
        }
    }
}
