/*
 * Fills a card with the switch's serial number. It reads it with GetSerialNumberCommand after the
 * same online, login, token and address checks as the other dashboard cards. A failed check, an
 * empty reply or a missing serial shows the translated N/A text and disables the card. An
 * exception does the same and is rethrown after logging.
 */
using System;
using System.Threading.Tasks;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils;
using ZalroRia.SwitchUtils.ApiCommands;
using ZalroRia.Telemetry;
using ZalroRia.Utils;

namespace ZalroRia.ViewModels.SwitchDashboard
{
    /// <summary>
    /// ViewModel for the Serial Number card.
    /// </summary>
    public class SerialNumberCardViewModel : BaseCardViewModel
    {
        private readonly Translations translation = AppInfo.Translation;

        private string _cardTitle = "";
        private string _serialNumber = "";
        public SerialNumberCardViewModel(
            SwitchMonitor switchMonitor,
            ApiCommandExecutor executor,
            TokenManager tokenManager,
            ITelemetryService telemetryService)
            : base(switchMonitor, executor, tokenManager, telemetryService)
        {
            // Falls back to "N/A" when the translation or its entry is missing. RefreshDataAsync
            // repeats the same lookup.
            var notAvailable = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";
            CardTitle = translation?.SwitchDashBoard?.SerialNumber ?? "Serial Number";
            SerialNumber = notAvailable;
            IsCardEnabled = false;
        }

        public string CardTitle
        {
            get => _cardTitle;
            set
            {
                _cardTitle = value;
                OnPropertyChanged(nameof(CardTitle));
            }
        }

        public string SerialNumber
        {
            get => _serialNumber;
            set
            {
                _serialNumber = value;
                OnPropertyChanged(nameof(SerialNumber));
            }
        }

        public override async Task RefreshDataAsync()
        {
            var notAvailable = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";

            if (!SwitchMonitor.IsOnline || !SwitchMonitor.IsAuthenticated)
            {
                SerialNumber = notAvailable;
                IsCardEnabled = false;
                return;
            }

            // Without a token no request is sent, and the card is reset instead.
            var transient = TokenManager.GetTokenAsStringTransient();
            if (string.IsNullOrEmpty(transient))
            {
                SerialNumber = notAvailable;
                IsCardEnabled = false;
                return;
            }

            try
            {
                var ipAddress = SwitchMonitor.GetIpAddress();
                var protocol = SwitchMonitor.GetProtocol();

                if (string.IsNullOrWhiteSpace(ipAddress) || protocol == null)
                {
                    SerialNumber = notAvailable;
                    IsCardEnabled = false;
                    return;
                }

                var command = new GetSerialNumberCommand(ipAddress, protocol, transient);
                var result = await Executor.ExecuteCommandAsync<SerialNumberInfo[]>(command, System.Threading.CancellationToken.None).ConfigureAwait(false);
                // Only the first entry of the reply is used. A null or empty array gives null
                // here.
                var info = result != null && result.Length > 0 ? result[0] : null;

                // Only a null serial counts as missing. An empty string is shown as it is and
                // still enables the card.
                if (info?.SerialNumber != null)
                {
                    SerialNumber = info.SerialNumber;
                    IsCardEnabled = true;
                }
                else
                {
                    SerialNumber = notAvailable;
                    IsCardEnabled = false;
                }
            }
            catch (Exception ex)
            {
                SerialNumber = notAvailable;
                IsCardEnabled = false;
                Log.Warn($"SerialNumberCard: Failed to refresh data. {GetDebugContext()} Error: {ex.Message}");
                // Rethrown so the caller of the refresh still sees the failure. By this point the
                // card is already reset, and the warning includes GetDebugContext.
                throw;
            }
        }
    }
}
