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
    /// ViewModel for the Allocate Power dashboard card.
    /// Displays the current power allocation policy (Actual or Reserved) from the switch.
    /// </summary>
    public class AllocatePowerCardViewModel : BaseCardViewModel
    {
        private readonly PowerPolicyProvider _policyProvider;
        private readonly Translations translation = Configuration.AppInfo.Translation;
        private string _cardTitle = "";
        private string _allocatePower = "";

        /// <summary>
        /// Gets or sets the card title displayed in the UI.
        /// </summary>
        public string CardTitle
        {
            get => _cardTitle;
            set { _cardTitle = value; OnPropertyChanged(nameof(CardTitle)); }
        }

        /// <summary>
        /// Gets or sets the allocate power value (Actual, Reserved, or N/A).
        /// </summary>
        public string AllocatePower
        {
            get => _allocatePower;
            set { _allocatePower = value; OnPropertyChanged(nameof(AllocatePower)); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AllocatePowerCardViewModel"/> class.
        /// </summary>
        /// <param name="switchMonitor">Service to monitor switch connection and authentication state.</param>
        /// <param name="executor">Executes API commands against the switch.</param>
        /// <param name="policyProvider">Provides and caches the current power allocation policy.</param>
        /// <param name="tokenManager">Manages authentication tokens for switch API access.</param>
        /// <param name="telemetryService">Records telemetry and error events.</param>
        public AllocatePowerCardViewModel(SwitchMonitor switchMonitor,
            ApiCommandExecutor executor,
            PowerPolicyProvider policyProvider,
            TokenManager tokenManager,
            ITelemetryService telemetryService)
            : base(switchMonitor, executor, tokenManager, telemetryService)
        {
            string na = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";
            CardTitle = translation?.SwitchDashBoard?.AllocatePower ?? "Allocate Power";
            AllocatePower = na;
            _policyProvider = policyProvider;

            // The card starts disabled and is only enabled once a refresh returns a usable policy.
            IsCardEnabled = false;
        }

        /// <inheritdoc/>
        /// <remarks>
        /// Fetches the policy from the switch API and stores it in the policy provider.
        /// Sets <see cref="AllocatePower"/> to "Actual" or "Reserved" based on policy.
        /// </remarks>
        public override async Task RefreshDataAsync()
        {
            string na = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";

            // When the switch is offline or not logged in, the card shows N/A and disables itself
            // without calling the switch API.
            if (!SwitchMonitor.IsOnline || !SwitchMonitor.IsAuthenticated)
            {
                AllocatePower = na;
                IsCardEnabled = false;
                return;
            }

            // Without a token no command is built, so the card falls back to N/A.
            string token = TokenManager.GetTokenAsStringTransient();
            if (string.IsNullOrEmpty(token))
            {
                AllocatePower = na;
                IsCardEnabled = false;
                return;
            }

            try
            {
                string ipAddress = SwitchMonitor.GetIpAddress();
                string protocol = SwitchMonitor.GetProtocol();

                if (string.IsNullOrWhiteSpace(ipAddress) || protocol == null)
                {
                    AllocatePower = na;
                    IsCardEnabled = false;
                    return;
                }

                var cmd = new GetPowerPolicyCommand(ipAddress, protocol, token);
                var data = await Executor.ExecuteCommandAsync<PowerAllocationPolicyInfo[]>(cmd, System.Threading.CancellationToken.None).ConfigureAwait(false);
                // Only the first element of the response is used. A null or empty array is treated
                // the same as a missing policy.
                PowerAllocationPolicyInfo? result = data?.Length > 0 ? data[0] : null;

                if (result?.Policy != null)
                {
                    // The policy is lower-cased before it is stored. IsActualPolicy is read from
                    // the provider after SetPolicy, so the displayed text reflects the value just
                    // stored.
                    string policy = result.Policy.ToLowerInvariant();
                    _policyProvider.SetPolicy(policy);

                    // Update UI
                    string actual = translation?.SwitchDashBoard?.Actual ?? "Actual";
                    string reserved = translation?.SwitchDashBoard?.Reserved ?? "Reserved";

                    // Any policy the provider does not report as actual is shown as Reserved.
                    AllocatePower = _policyProvider.IsActualPolicy ? actual : reserved;
                    IsCardEnabled = true;
                }
                else
                {
                    AllocatePower = na;
                    IsCardEnabled = false;
                    return;
                }
            }
            catch (Exception ex)
            {
                // The card is reset to N/A before rethrowing. The exception then reaches
                // SafeRefreshAsync, which logs it and records telemetry.
                AllocatePower = na;
                IsCardEnabled = false;
                Log.Warn($"AllocatePowerCard: Failed to refresh data. {GetDebugContext()} Error: {ex.Message}");
                throw;
            }
        }
    }
}
