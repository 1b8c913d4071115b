/*
 * Shows the switch's IPv4 settings and DNS servers on a dashboard card. A refresh checks
 * connection, login and session token, then reads the address and protocol and sends one
 * network-overview query. The first returned entry fills the five value fields. Every failed
 * check, empty answer or exception goes through SetUnavailable, which sets all five fields to the
 * not-available text and disables the card; exceptions are also logged and rethrown.
 */
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils;
using ZalroRia.SwitchUtils.ApiCommands;
using ZalroRia.Telemetry;

namespace ZalroRia.ViewModels.SwitchDashboard
{
    public class NetworkOverviewViewModel : BaseCardViewModel
    {
        /// <summary>
        /// Read once at construction; when it or its SwitchDashBoard section is null, the titles
        /// use English fallbacks.
        /// </summary>
        private readonly Translations translation = AppInfo.Translation;

        private string _ipAddressTitle = "";
        public string IpAddressTitle
        {
            get => _ipAddressTitle;
            set { _ipAddressTitle = value; OnPropertyChanged(nameof(IpAddressTitle)); }
        }

        private string _ipAddress = "";
        public string IpAddress
        {
            get => _ipAddress;
            set { _ipAddress = value; OnPropertyChanged(nameof(IpAddress)); }
        }

        private string _netmaskTitle = "";
        public string NetmaskTitle
        {
            get => _netmaskTitle;
            set { _netmaskTitle = value; OnPropertyChanged(nameof(NetmaskTitle)); }
        }

        private string _netmask = "";
        public string Netmask
        {
            get => _netmask;
            set { _netmask = value; OnPropertyChanged(nameof(Netmask)); }
        }

        private string _gatewayTitle = "";
        public string GatewayTitle
        {
            get => _gatewayTitle;
            set { _gatewayTitle = value; OnPropertyChanged(nameof(GatewayTitle)); }
        }

        private string _gateway = "";
        public string Gateway
        {
            get => _gateway;
            set { _gateway = value; OnPropertyChanged(nameof(Gateway)); }
        }

        private string _primaryDnsTitle = "";
        public string PrimaryDnsTitle
        {
            get => _primaryDnsTitle;
            set { _primaryDnsTitle = value; OnPropertyChanged(nameof(PrimaryDnsTitle)); }
        }

        private string _primaryDns = "";
        public string PrimaryDns
        {
            get => _primaryDns;
            set { _primaryDns = value; OnPropertyChanged(nameof(PrimaryDns)); }
        }

        private string _secondaryDnsTitle = "";
        public string SecondaryDnsTitle
        {
            get => _secondaryDnsTitle;
            set { _secondaryDnsTitle = value; OnPropertyChanged(nameof(SecondaryDnsTitle)); }
        }

        private string _secondaryDns = "";
        public string SecondaryDns
        {
            get => _secondaryDns;
            set { _secondaryDns = value; OnPropertyChanged(nameof(SecondaryDns)); }
        }

        /// <summary>Card heading (e.g. "Network Overview").</summary>
        public string CardTitle { get; set; } = "";

        /// <summary>
        /// Titles are set here once and never refreshed. The values start as placeholders and the
        /// card stays disabled until a refresh succeeds.
        /// </summary>
        public NetworkOverviewViewModel(SwitchMonitor switchMonitor, ApiCommandExecutor executor, TokenManager tokenManager, ITelemetryService telemetryService)
            : base(switchMonitor, executor, tokenManager, telemetryService)
        {
            var na = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";
            CardTitle = translation?.SwitchDashBoard?.NetworkOverview ?? "Network Overview";
            IpAddressTitle = translation?.SwitchDashBoard?.IpAddress ?? "IP Address";
            NetmaskTitle = translation?.SwitchDashBoard?.Subnet ?? "Subnet";
            GatewayTitle = translation?.SwitchDashBoard?.Gateway ?? "Gateway";
            PrimaryDnsTitle = translation?.SwitchDashBoard?.PrimaryDns ?? "Primary DNS";
            SecondaryDnsTitle = translation?.SwitchDashBoard?.SecondaryDns ?? "Secondary DNS";
            IpAddress = na;
            Netmask = na;
            Gateway = na;
            PrimaryDns = na;
            SecondaryDns = na;
            IsCardEnabled = false;
        }

        /// <summary>
        /// The online and token checks sit before the try, so those exits are not logged or
        /// rethrown; only the address lookup, the query and the field assignments are covered.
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
                // Address and protocol are read inside the try, so an exception from SwitchMonitor
                // here is logged and rethrown like a failed query.
                if (string.IsNullOrWhiteSpace(ip) || protocol == null)
                {
                    SetUnavailable(notAvail);
                    return;
                }

                var networkCommand = new GetNetworkOverviewCommand(ip, protocol, token);
                // Because of ConfigureAwait(false), the assignments after this await may run on a
                // thread-pool thread.
                var networkInfoArray = await Executor.ExecuteCommandAsync<NetworkOverviewInfo[]>(networkCommand)
                    .ConfigureAwait(false);

                var networkInfo = networkInfoArray?.FirstOrDefault();
                // Each field falls back on its own. If Ipv4 is null the first three show the
                // placeholder, and if HostInfo is null the two DNS fields do, while the card is
                // still enabled. A null or empty array disables the whole card instead.
                if (networkInfo != null)
                {
                    IpAddress = networkInfo.Ipv4?.IpAddress ?? notAvail;
                    Netmask = networkInfo.Ipv4?.Netmask ?? notAvail;
                    Gateway = networkInfo.Ipv4?.Gateway ?? notAvail;
                    PrimaryDns = networkInfo.HostInfo?.Dns1 ?? notAvail;
                    SecondaryDns = networkInfo.HostInfo?.Dns2 ?? notAvail;
                    IsCardEnabled = true;
                }
                else
                {
                    SetUnavailable(notAvail);
                }
            }
            catch (Exception ex)
            {
                // The fields are cleared before the log and the rethrow, so a failed refresh does
                // not leave earlier values on screen.
                SetUnavailable(notAvail);
                Utils.Log.Warn($"NetworkOverviewCard: Failed to refresh data. {GetDebugContext()} Error: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Unlike the constructor, this leaves the titles untouched; only the five values and the
        /// enabled flag change.
        /// </summary>
        private void SetUnavailable(string notAvailableText)
        {
            IpAddress   = notAvailableText;
            Netmask     = notAvailableText;
            Gateway     = notAvailableText;
            PrimaryDns  = notAvailableText;
            SecondaryDns = notAvailableText;
            IsCardEnabled = false;
        }
    }
}
