/*
 * Fills a card that compares the power requested by powered ports against the switch's power
 * budget. RefreshDataAsync uses the same checks and one-time budget fetch as the PoE usage card.
 * It first consults the PowerPolicyProvider: when IsActualPolicy is true, the card is made
 * unavailable before any request is sent. ReservedPowerCardViewModel calls SetPolicy on its
 * provider, so when both cards share one provider, this card depends on that one having refreshed
 * first. Only entries whose status is "PD turned ON" count toward the total.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils;
using ZalroRia.SwitchUtils.ApiCommands;
using ZalroRia.Telemetry;
using ZalroRia.Utils;

namespace ZalroRia.ViewModels.SwitchDashboard
{
    /// <summary>
    /// ViewModel for the Power Requested card.
    /// </summary>
    public class PowerRequestedCardViewModel : BaseCardViewModel
    {
        private readonly Translations translation = AppInfo.Translation;

        private readonly PowerBudgetProvider _budgetProvider;
        /// <summary>
        /// Only read here. This card asks IsActualPolicy and never sets a policy.
        /// </summary>
        private readonly PowerPolicyProvider _policyProvider;
        private string _cardTitle = "";
        private string _powerRequested = "";
        private string _powerBudget = "";
        private string _percentageUsed = "";
        private double _percentageValue;
        private Visibility _powerInfoVisibility;

        public PowerRequestedCardViewModel(
            SwitchMonitor switchMonitor,
            ApiCommandExecutor executor,
            PowerBudgetProvider budgetProvider,
            PowerPolicyProvider policyProvider,
            TokenManager tokenManager,
            ITelemetryService telemetryService)
            : base(switchMonitor, executor, tokenManager, telemetryService)
        {
            _budgetProvider = budgetProvider;
            _policyProvider = policyProvider;

            CardTitle = translation?.SwitchDashBoard?.PowerRequest ?? "Power Requested";
            PowerRequested = "N/A";
            PowerBudget = "N/A";
            PercentageUsed = "N/A";
            PercentageValue = 0;
            PowerInfoVisibility = Visibility.Collapsed;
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

        public string PowerRequested
        {
            get => _powerRequested;
            set
            {
                _powerRequested = value;
                OnPropertyChanged(nameof(PowerRequested));
            }
        }

        public string PowerBudget
        {
            get => _powerBudget;
            set
            {
                _powerBudget = value;
                OnPropertyChanged(nameof(PowerBudget));
            }
        }

        public string PercentageUsed
        {
            get => _percentageUsed;
            set
            {
                _percentageUsed = value;
                OnPropertyChanged(nameof(PercentageUsed));
            }
        }

        public double PercentageValue
        {
            get => _percentageValue;
            set
            {
                _percentageValue = value;
                OnPropertyChanged(nameof(PercentageValue));
            }
        }

        public Visibility PowerInfoVisibility
        {
            get => _powerInfoVisibility;
            set
            {
                _powerInfoVisibility = value;
                OnPropertyChanged(nameof(PowerInfoVisibility));
            }
        }

        public override async Task RefreshDataAsync()
        {
            if (!SwitchMonitor.IsOnline || !SwitchMonitor.IsAuthenticated)
            {
                SetUnavailable();
                return;
            }

            var transient = TokenManager.GetTokenAsStringTransient();
            if (string.IsNullOrEmpty(transient))
            {
                SetUnavailable();
                return;
            }

            try
            {
                var ipAddress = SwitchMonitor.GetIpAddress();
                var protocol = SwitchMonitor.GetProtocol();

                if (string.IsNullOrWhiteSpace(ipAddress) || protocol == null)
                {
                    SetUnavailable();
                    return;
                }

                // Under the actual policy the requested figure is not shown. This matches the
                // policy card, which enables itself only when IsActualPolicy is false.
                if (_policyProvider.IsActualPolicy)
                {
                    SetUnavailable();
                    return;
                }

                // Fetched once into the budget provider. A null or empty reply leaves Budget
                // unset, and the request is retried on the next refresh.
                if (!_budgetProvider.Budget.HasValue)
                {
                    var budgetCommand = new GetPowerBudgetCommand(ipAddress, protocol, transient);
                    var budgetResult = await Executor.ExecuteCommandAsync<PowerBudgetInfo[]>(budgetCommand, System.Threading.CancellationToken.None).ConfigureAwait(false);
                    var firstBudget = budgetResult != null && budgetResult.Length > 0 ? budgetResult[0] : null;
                    if (firstBudget != null)
                        _budgetProvider.SetBudget(firstBudget.PowerBudget);
                }

                var command = new GetPowerRequestedCommand(ipAddress, protocol, transient);
                var result = await Executor.ExecuteCommandAsync<PoePowerInfo[]>(command, System.Threading.CancellationToken.None).ConfigureAwait(false);

                if (result != null && result.Length > 0)
                {
                    PowerInfoVisibility = Visibility.Visible;
                    // Status is trimmed and compared ignoring case, so " pd turned on " counts,
                    // but a null or any other status does not. Example: entries for 15.4 W and
                    // 30.0 W that are turned on, plus 25.5 W in another status, total 45.4 W.
                    var powerRequested = result
                        .Where(p => p.Status?.Trim().Equals("PD turned ON", StringComparison.OrdinalIgnoreCase) == true)
                        .Sum(p => p.PowerRequested);
                    PowerRequested = $"{powerRequested:0.0} W";

                    var budget = _budgetProvider.Budget;
                    // A null, zero or negative budget shows N/A, which also avoids dividing by
                    // zero. Example: 45.4 W of a 370 W budget gives about 12.27, shown as "12%".
                    if (budget is > 0)
                    {
                        PowerBudget = $"{budget.Value} W";
                        var percentage = (powerRequested / budget.Value) * 100;
                        PercentageUsed = percentage.ToString("0") + "%";
                        PercentageValue = percentage;
                    }
                    else
                    {
                        PowerBudget = "N/A";
                        PercentageUsed = "N/A";
                        PercentageValue = 0;
                    }

                    IsCardEnabled = true;
                }
                else
                {
                    // The card becomes unavailable only for a null or empty reply. If no entry is
                    // turned on, the card stays enabled and shows 0.0 W.
                    SetUnavailable();
                }
            }
            catch (Exception ex)
            {
                SetUnavailable();
                Log.Warn($"PowerRequestedCard: Failed to refresh data. {GetDebugContext()} Error: {ex.Message}");
                // Rethrown after the reset and log, so the caller still sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Resets only the displayed values and leaves the cached budget in the provider untouched.
        /// </summary>
        private void SetUnavailable()
        {
            PowerRequested = "N/A";
            PowerBudget = "N/A";
            PercentageUsed = "N/A";
            PercentageValue = 0;
            PowerInfoVisibility = Visibility.Collapsed;
            IsCardEnabled = false;
        }
    }
}
