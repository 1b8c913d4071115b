/*
 * Shows the switch firmware version on a dashboard card. A refresh checks connection and login,
 * reads the switch address and protocol, sends one version query and shows the version from the
 * first returned entry. Any failed check, missing version or exception sets the not-available text
 * and disables the card; exceptions are also logged and rethrown to the caller.
 */
using ZalroRia.Configuration;
using ZalroRia.SwitchUtils;
using ZalroRia.SwitchUtils.ApiCommands;
using ZalroRia.Telemetry;

namespace ZalroRia.ViewModels.SwitchDashboard
{
    public class FirmwareCardViewModel : BaseCardViewModel
    {
        /// <summary>
        /// Read once at construction; when it is null, the labels use English defaults.
        /// </summary>
        private readonly DataModels.Translations translation = AppInfo.Translation;

        private string _cardTitle = "";
        public string CardTitle
        {
            get => _cardTitle;
            set { _cardTitle = value; OnPropertyChanged(nameof(CardTitle)); }
        }

        private string _firmwareVersion = "";
        public string FirmwareVersion
        {
            get => _firmwareVersion;
            set { _firmwareVersion = value; OnPropertyChanged(nameof(FirmwareVersion)); }
        }

        public FirmwareCardViewModel(SwitchMonitor switchMonitor, ApiCommandExecutor executor, TokenManager tokenManager, ITelemetryService telemetryService)
            : base(switchMonitor, executor, tokenManager, telemetryService)
        {
            var na = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";
            CardTitle = translation?.SwitchDashBoard?.Version ?? "Version";
            FirmwareVersion = na;
            IsCardEnabled = false;
        }

        /// <summary>
        /// No session token is read or passed here; the version command is built from address and
        /// protocol only.
        /// </summary>
        public override async Task RefreshDataAsync()
        {
            var notAvail = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";
            if (!SwitchMonitor.IsOnline || !SwitchMonitor.IsAuthenticated)
            {
                FirmwareVersion = notAvail;
                IsCardEnabled = false;
                return;
            }

            try
            {
                var ip = SwitchMonitor.GetIpAddress();
                var protocol = SwitchMonitor.GetProtocol();
                if (string.IsNullOrWhiteSpace(ip) || protocol == null)
                {
                    FirmwareVersion = notAvail;
                    IsCardEnabled = false;
                    return;
                }

                var firmwareCommand = new GetFirmwareVersionCommand(ip, protocol);
                var info = await Executor.ExecuteCommandAsync<DataModels.FirmwareVersionInfo[]>(firmwareCommand)
                    .ConfigureAwait(false);

                // A null array, an empty array or a first entry whose version is null all end at
                // the not-available text below. A non-null version, even an empty string, enables
                // the card.
                var first = info?.FirstOrDefault();
                if (first?.version != null)
                {
                    FirmwareVersion = first.version;
                    IsCardEnabled = true;
                    return;
                }

                FirmwareVersion = notAvail;
                IsCardEnabled = false;
            }
            catch (Exception ex)
            {
                FirmwareVersion = notAvail;
                IsCardEnabled = false;
                Utils.Log.Warn($"FirmwareCard: Failed to refresh data. {GetDebugContext()} Error: {ex.Message}");
                throw;
            }
        }
    }
}
