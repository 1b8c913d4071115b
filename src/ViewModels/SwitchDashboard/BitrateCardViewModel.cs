using System;
using System.Threading.Tasks;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils;
using ZalroRia.SwitchUtils.ApiCommands;
using ZalroRia.Telemetry;
using ZalroRia.Utils;

namespace ZalroRia.ViewModels.SwitchDashboard
{
    /// <summary>
    /// ViewModel class for managing and retrieving real-time bitrate data related to
    /// a device connected to a switch, providing updates to the user interface.
    /// Handles communication with the switch device to obtain bitrate information,
    /// formats the data for display, and supports error handling and polling.
    /// </summary>
    public class BitrateCardViewModel : BaseCardViewModel
    {
        private readonly Translations translation = Configuration.AppInfo.Translation;
        private string _cardTitle = "";
        private string _bitrate = "";

        /// <summary>
        /// Gets or sets the card title displayed in the UI.
        /// </summary>
        public string CardTitle
        {
            get => _cardTitle;
            set { _cardTitle = value; OnPropertyChanged(nameof(CardTitle)); }
        }

        /// <summary>
        /// Gets or sets the formatted bitrate value (e.g., "600 Mbit/s").
        /// </summary>
        public string Bitrate
        {
            get => _bitrate;
            set { _bitrate = value; OnPropertyChanged(nameof(Bitrate)); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitrateCardViewModel"/> class.
        /// </summary>
        /// <param name="switchMonitor">Service to monitor switch connection and authentication state.</param>
        /// <param name="executor">Executes API commands against the switch.</param>
        /// <param name="tokenManager">Manages authentication tokens for switch API access.</param>
        /// <param name="telemetryService">Records telemetry and error events.</param>
        public BitrateCardViewModel(SwitchMonitor switchMonitor, ApiCommandExecutor executor, TokenManager tokenManager, ITelemetryService telemetryService) 
            : base(switchMonitor, executor, tokenManager, telemetryService)
        {
            CardTitle = translation?.SwitchDashBoard?.Bitrate ?? "Bitrate";
            // The card stays disabled until a refresh produces a transmit rate.
            IsCardEnabled = false;
            Bitrate = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";
        }

        /// <inheritdoc/>
        /// <remarks>
        /// Fetches bitrate info from switch API and converts the transmit rate to Mbit/s.
        /// Sets card to disabled if data is unavailable.
        /// </remarks>
        public override async Task RefreshDataAsync()
        {
            string notAvailable = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";

            // When the switch is offline or not logged in, the card shows N/A without calling the
            // switch API.
            if (!SwitchMonitor.IsOnline || !SwitchMonitor.IsAuthenticated)
            {
                Bitrate = notAvailable;
                IsCardEnabled = false;
                return;
            }

            string? token = TokenManager.GetTokenAsStringTransient();
            // An empty token skips the API call and leaves the card at N/A.
            if (string.IsNullOrEmpty(token))
            {
                Bitrate = notAvailable;
                IsCardEnabled = false;
                return;
            }

            try
            {
                string? ipAddress = SwitchMonitor.GetIpAddress();
                string? protocol = SwitchMonitor.GetProtocol();

                if (string.IsNullOrWhiteSpace(ipAddress) || protocol == null)
                {
                    Bitrate = notAvailable;
                    IsCardEnabled = false;
                    return;
                }

                var cmd = new GetBitrateCommand(ipAddress, protocol, token);
                var data = await Executor.ExecuteCommandAsync<BitrateInfo[]>(
                    cmd, 
                    System.Threading.CancellationToken.None
                ).ConfigureAwait(false);

                // Only the first element is used. A null or empty array leaves the result null.
                BitrateInfo? result = data?.Length > 0 ? data[0] : null;
                var rate = result?.TransmitRate;

                // A missing TransmitRate is shown as N/A with the card disabled, the same as a
                // missing result.
                if (rate == null)
                {
                    Bitrate = notAvailable;
                    IsCardEnabled = false;
                    return;
                }

                // Transmit is treated as bytes: multiplying by 8 gives bits and dividing by
                // 1,000,000 gives megabits. For example, 75,000,000 becomes 600 Mbit/s.
                double mbits = rate.Transmit * 8d / 1_000_000;
                // Math.Round rounds midpoints to even, so 2.5 is shown as 2 Mbit/s. The number is
                // formatted with the current culture.
                Bitrate = $"{Math.Round(mbits)} Mbit/s";
                IsCardEnabled = true;
            }
            catch (Exception ex)
            {
                // The display is reset before rethrowing so the base class can log the error and
                // record telemetry.
                Bitrate = notAvailable;
                IsCardEnabled = false;
                Log.Warn($"BitrateCard: Failed to refresh data. {GetDebugContext()} Error: {ex.Message}");
                throw;
            }
        }
    }
}
