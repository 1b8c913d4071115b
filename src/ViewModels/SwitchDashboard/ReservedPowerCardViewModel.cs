/*
 * Fills the power policy card. It reads the switch's power allocation policy with
 * GetPowerPolicyCommand, stores it in the PowerPolicyProvider and shows the provider's display
 * name. Other cards holding the same provider, such as the power requested card, read
 * IsActualPolicy from what is stored here. The card is enabled only when a policy came back and it
 * is not the actual policy. Every other path shows the translated N/A text and disables the card.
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
    public class ReservedPowerCardViewModel : BaseCardViewModel
    {
        private readonly Translations translation = AppInfo.Translation;

        /// <summary>
        /// Written on each successful refresh, so it holds the last policy the switch reported.
        /// </summary>
        private readonly PowerPolicyProvider _policyProvider;
        private string _cardTitle = "";
        private string _reservedPower = "";
        private string _poeClass = "";
        /// <summary>
        /// The tooltip texts are set once in the constructor and are not changed by refreshes.
        /// </summary>
        private string _manualPoeTooltip = "";
        private string _linkLayerTooltip = "";

        public ReservedPowerCardViewModel(
            SwitchMonitor switchMonitor,
            ApiCommandExecutor executor,
            PowerPolicyProvider policyProvider,
            TokenManager tokenManager,
            ITelemetryService telemetryService)
            : base(switchMonitor, executor, tokenManager, telemetryService)
        {
            var notAvailable = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";
            CardTitle = translation?.SwitchDashBoard?.PowerPolicy ?? "Power Policy";
            PoeClassTooltip = translation?.SwitchDashBoard?.PoeClassTooltip ?? "PoE Class";
            ManualPoeTooltip = translation?.SwitchDashBoard?.ManualPoeTooltip ?? "Manual PoE";
            LinkLayerTooltip = translation?.SwitchDashBoard?.LinkLayerTooltip ?? "Link Layer";
            ReservedPower = notAvailable;
            _policyProvider = policyProvider;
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

        public string ReservedPower
        {
            get => _reservedPower;
            set
            {
                _reservedPower = value;
                OnPropertyChanged(nameof(ReservedPower));
            }
        }

        /// <summary>
        /// Backed by _poeClass, whose name does not match the property.
        /// </summary>
        public string PoeClassTooltip
        {
            get => _poeClass;
            set
            {
                _poeClass = value;
                OnPropertyChanged(nameof(PoeClassTooltip));
            }
        }

        public string ManualPoeTooltip
        {
            get => _manualPoeTooltip;
            set
            {
                _manualPoeTooltip = value;
                OnPropertyChanged(nameof(ManualPoeTooltip));
            }
        }

        public string LinkLayerTooltip
        {
            get => _linkLayerTooltip;
            set
            {
                _linkLayerTooltip = value;
                OnPropertyChanged(nameof(LinkLayerTooltip));
            }
        }

        public override async Task RefreshDataAsync()
        {
            // Shared by every fallback path below. It falls back to "N/A" when the translation or
            // its entry is missing.
            var notAvailable = translation?.SwitchDashBoard?.NotAvailable ?? "N/A";

            if (!SwitchMonitor.IsOnline || !SwitchMonitor.IsAuthenticated)
            {
                ReservedPower = notAvailable;
                IsCardEnabled = false;
                return;
            }

            var transient = TokenManager.GetTokenAsStringTransient();
            if (string.IsNullOrEmpty(transient))
            {
                ReservedPower = notAvailable;
                IsCardEnabled = false;
                return;
            }

            try
            {
                var ipAddress = SwitchMonitor.GetIpAddress();
                var protocol = SwitchMonitor.GetProtocol();

                if (string.IsNullOrWhiteSpace(ipAddress) || protocol == null)
                {
                    ReservedPower = notAvailable;
                    IsCardEnabled = false;
                    return;
                }

                var command = new GetPowerPolicyCommand(ipAddress, protocol, transient);
                var result = await Executor.ExecuteCommandAsync<PowerAllocationPolicyInfo[]>(command, System.Threading.CancellationToken.None).ConfigureAwait(false);
                // Only the first returned entry counts. A null or empty reply, or an entry without
                // a Policy, leads to the N/A branch.
                var currentPolicy = result != null && result.Length > 0 ? result[0] : null;

                if (currentPolicy?.Policy != null)
                {
                    // SetPolicy runs first, so GetDisplayName and IsActualPolicy are asked after
                    // the new policy is stored. A null display name falls back to N/A.
                    _policyProvider.SetPolicy(currentPolicy.Policy);
                    ReservedPower = _policyProvider.GetDisplayName() ?? notAvailable;
                    // Under the actual policy the card is disabled even though a name is shown.
                    // That is the same condition under which the power requested card reports
                    // itself unavailable.
                    IsCardEnabled = !_policyProvider.IsActualPolicy;
                }
                else
                {
                    ReservedPower = notAvailable;
                    IsCardEnabled = false;
                }
            }
            catch (Exception ex)
            {
                ReservedPower = notAvailable;
                IsCardEnabled = false;
                Log.Warn($"ReservedPowerCard: Failed to refresh data. {GetDebugContext()} Error: {ex.Message}");
                // Rethrown after the reset and log, so the caller of the refresh still sees the
                // failure.
                throw;
            }
        }
    }
}
