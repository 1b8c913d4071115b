/*
 * Shows the DHCP settings of the monitored switch on a dashboard card. Each refresh checks
 * connection, login, session token and the switch address, then asks the switch for its DHCP
 * overview. Only when the DHCP server is enabled and no other server is reported does it send a
 * second query, for the lease count. Every failed check, empty answer or exception goes through
 * SetUnavailable, which puts the same not-available text in all four value fields and disables the
 * card. Titles are filled once in the constructor, and exceptions are logged and then rethrown to
 * the caller.
 */
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils;
using ZalroRia.SwitchUtils.ApiCommands;
using ZalroRia.Telemetry;
using System.Windows;

namespace ZalroRia.ViewModels.SwitchDashboard
{
    public class DhcpOverviewViewModel : BaseCardViewModel
    {
        /// <summary>
        /// Read once when the instance is created, so a later reassignment of AppInfo.Translation
        /// does not reach this card; when it or its SwitchDashBoard section is null, every label
        /// falls back to an English default through ??.
        /// </summary>
        private readonly Translations translation = AppInfo.Translation;

        private string _startAddressTitle = "";
        public string StartAddressTitle
        {
            get => _startAddressTitle;
            set { _startAddressTitle = value; OnPropertyChanged(nameof(StartAddressTitle)); }
        }

        private string _startAddress = "";
        public string StartAddress
        {
            get => _startAddress;
            set { _startAddress = value; OnPropertyChanged(nameof(StartAddress)); }
        }

        private string _endAddressTitle = "";
        public string EndAddressTitle
        {
            get => _endAddressTitle;
            set { _endAddressTitle = value; OnPropertyChanged(nameof(EndAddressTitle)); }
        }

        private string _endAddress = "";
        public string EndAddress
        {
            get => _endAddress;
            set { _endAddress = value; OnPropertyChanged(nameof(EndAddress)); }
        }

        private string _assignedDevicesTitle = "";
        public string AssignedDevicesTitle
        {
            get => _assignedDevicesTitle;
            set { _assignedDevicesTitle = value; OnPropertyChanged(nameof(AssignedDevicesTitle)); }
        }

        private string _assignedDevices = "";
        public string AssignedDevices
        {
            get => _assignedDevices;
            set { _assignedDevices = value; OnPropertyChanged(nameof(AssignedDevices)); }
        }

        private string _statusTitle = "";
        public string StatusTitle
        {
            get => _statusTitle;
            set { _statusTitle = value; OnPropertyChanged(nameof(StatusTitle)); }
        }

        private string _status = "";
        public string Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged(nameof(Status)); }
        }

        private string _statusDetail = "";
        public string StatusDetail
        {
            get => _statusDetail;
            set { _statusDetail = value; OnPropertyChanged(nameof(StatusDetail)); }
        }

        /// <summary>
        /// The field starts at Visible, the enum's zero value, until the constructor collapses it;
        /// only the multiple-server case in RefreshDataAsync sets it back to Visible.
        /// </summary>
        private Visibility _statusDetailVisibility;
        public Visibility StatusDetailVisibility
        {
            get => _statusDetailVisibility;
            set { _statusDetailVisibility = value; OnPropertyChanged(nameof(StatusDetailVisibility)); }
        }

        /// <summary>Card heading (e.g. "DHCP Overview").</summary>
        public string CardTitle { get; set; } = "";

        public DhcpOverviewViewModel(SwitchMonitor switchMonitor, ApiCommandExecutor executor, TokenManager tokenManager, ITelemetryService telemetryService)
            : base(switchMonitor, executor, tokenManager, telemetryService)
        {
            var na = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";
            CardTitle = translation?.SwitchDashBoard?.DhcpOverview ?? "DHCP Overview";
            StartAddressTitle = translation?.SwitchDashBoard?.StartIp ?? "Start IP";
            EndAddressTitle = translation?.SwitchDashBoard?.EndIp ?? "End IP";
            AssignedDevicesTitle = translation?.SwitchDashBoard?.DhcpLeases ?? "DHCP Leases";
            StatusTitle = translation?.SwitchDashBoard?.DhcpStatus ?? "DHCP Status";
            StartAddress = na;
            EndAddress = na;
            Status = na;
            AssignedDevices = na;
            StatusDetail = "";
            StatusDetailVisibility = Visibility.Collapsed;
            IsCardEnabled = false;
        }

        /// <summary>
        /// The checks run in order: online and authenticated, then a non-empty token, then address
        /// and protocol. The first two sit outside the try, so their early exits are neither logged
        /// nor rethrown.
        /// </summary>
        public override async Task RefreshDataAsync()
        {
            var notAvail = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";
            if (!SwitchMonitor.IsOnline || !SwitchMonitor.IsAuthenticated)
            {
                SetUnavailable(notAvail);
                return;
            }

            var token = TokenManager.GetTokenAsStringTransient();
            if (string.IsNullOrEmpty(token))
            {
                SetUnavailable(notAvail);
                return;
            }

            try
            {
                var ip = SwitchMonitor.GetIpAddress();
                var protocol = SwitchMonitor.GetProtocol();
                if (string.IsNullOrWhiteSpace(ip) || protocol == null)
                {
                    SetUnavailable(notAvail);
                    return;
                }

                var dhcpOverviewCommand = new GetDhcpOverviewCommand(ip, protocol, token);
                // The switch answers with an array and only its first element is used; a null or
                // empty array ends in the unavailable state below. Because of
                // ConfigureAwait(false), the assignments after this await may run on a thread-pool
                // thread.
                var dhcpOverviewInfoArray = await Executor.ExecuteCommandAsync<DhcpOverviewInfo[]>(dhcpOverviewCommand)
                    .ConfigureAwait(false);

                var info = dhcpOverviewInfoArray?.FirstOrDefault();
                if (info == null)
                {
                    SetUnavailable(notAvail);
                    return;
                }

                StartAddress = info.StartIp ?? notAvail;
                EndAddress = info.EndIp ?? notAvail;

                bool hasOtherDhcpBool = info.HasOtherDhcp;
                // A null or unparseable Enabled string leaves isEnabled false, so the server
                // counts as disabled; bool.TryParse accepts "true" in any letter case.
                bool.TryParse(info.Enabled, out bool isEnabled);
                var inactiveText = translation?.SwitchDashBoard?.Inactive ?? "Inactive";
                var activeText = translation?.SwitchDashBoard?.Active ?? "Active";
                var multipleDhcpText = translation?.SwitchDashBoard?.MultipleDhcp ?? "Multiple DHCP servers detected";
                // Enabled with no other server gives Active plus a lease query. Enabled with
                // another server gives Inactive, a lease count of 0 and the multiple-servers note.
                // Disabled gives Inactive and 0 with no note, whatever HasOtherDhcp says.
                if (hasOtherDhcpBool || !isEnabled)
                {
                    Status = inactiveText;
                    // StatusDetail is only rewritten in the multiple-server case, so older text
                    // can stay in the property but is kept hidden here.
                    StatusDetailVisibility = Visibility.Collapsed;
                    AssignedDevices = "0";
                    if (hasOtherDhcpBool && isEnabled)
                    {
                        StatusDetail = multipleDhcpText;
                        StatusDetailVisibility = Visibility.Visible;
                    }
                }
                else
                {
                    Status = activeText;
                    StatusDetailVisibility = Visibility.Collapsed;

                    var dhcpLeasesCommand = new GetDhcpLeasesCommand(ip, protocol, token);
                    // This second call to the switch is made only in the active case. A negative
                    // count is shown as the not-available text, so -1 shows the placeholder while
                    // 5 shows "5".
                    var dhcpLeases = await Executor.ExecuteCommandAsync<int>(dhcpLeasesCommand).ConfigureAwait(false);
                    AssignedDevices = dhcpLeases >= 0 ? dhcpLeases.ToString() : notAvail;
                }

                // Reached only when the overview was read; the card is enabled even if StartIp or
                // EndIp came back null and shows the placeholder.
                IsCardEnabled = true;
            }
            catch (Exception ex)
            {
                // The fields are reset before logging so the card shows no stale values, and the
                // rethrow passes the error on to whoever called RefreshDataAsync.
                SetUnavailable(notAvail);
                Utils.Log.Warn($"DhcpOverviewCard: Failed to refresh data. {GetDebugContext()} Error: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// This shared fallback for every failure path also collapses the status note and disables
        /// the card, the same state the constructor sets up.
        /// </summary>
        private void SetUnavailable(string notAvailableText)
        {
            StartAddress   = notAvailableText;
            EndAddress     = notAvailableText;
            Status         = notAvailableText;
            AssignedDevices = notAvailableText;
            StatusDetail   = "";
            StatusDetailVisibility = Visibility.Collapsed;
            IsCardEnabled  = false;
        }
    }
}
