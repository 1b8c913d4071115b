/*
 * Fills a card that shows the total PoE power drawn by the switch's ports against the switch's
 * power budget. RefreshDataAsync checks connection, login, token and address. If the
 * PowerBudgetProvider has no budget yet, it fetches one into it, then reads per-port power with
 * GetPowerRequestedCommand and sums PowerUsed. Every path that cannot show data goes through
 * SetUnavailable, which resets the figures to N/A, hides the power details and disables the card.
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
    /// ViewModel for the PoE Usage card.
    /// </summary>
    public class PoeUsageCardViewModel : BaseCardViewModel
    {
        private readonly Translations translation = AppInfo.Translation;

        /// <summary>
        /// Caches the budget. A refresh only asks the switch while Budget has no value, so once
        /// set, the budget is reused on later refreshes and by any other card holding the same
        /// provider.
        /// </summary>
        private readonly PowerBudgetProvider _budgetProvider;
        private string _powerManagementTitle = "";
        private string _cardTitle = "";
        private string _poeUsage = "";
        private string _powerBudget = "";
        private string _percentageUsed = "";
        private double _percentageValue;
        /// <summary>
        /// Collapsed hides the figures and takes no layout space. The value becomes Visible only
        /// after a non-empty power reading.
        /// </summary>
        private Visibility _powerInfoVisibility;

        public PoeUsageCardViewModel(
            SwitchMonitor switchMonitor,
            ApiCommandExecutor executor,
            PowerBudgetProvider budgetProvider,
            TokenManager tokenManager,
            ITelemetryService telemetryService)
            : base(switchMonitor, executor, tokenManager, telemetryService)
        {
            _budgetProvider = budgetProvider;

            PowerManagementTitle = translation?.SwitchDashBoard?.PowerManagement ?? "Power Management";
            CardTitle = translation?.SwitchDashBoard?.PoeUsage ?? "PoE Usage";
            PoeUsage = "N/A";
            PowerBudget = "N/A";
            PercentageUsed = "N/A";
            PercentageValue = 0;
            PowerInfoVisibility = Visibility.Collapsed;
            IsCardEnabled = false;
        }

        public string PowerManagementTitle
        {
            get => _powerManagementTitle;
            set
            {
                _powerManagementTitle = value;
                OnPropertyChanged(nameof(PowerManagementTitle));
            }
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

        public string PoeUsage
        {
            get => _poeUsage;
            set
            {
                _poeUsage = value;
                OnPropertyChanged(nameof(PoeUsage));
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

                // A null or empty budget reply leaves Budget unset, so the request is retried on
                // the next refresh. Until then, budget and percentage show N/A.
                if (!_budgetProvider.Budget.HasValue)
                {
                    var budgetCommand = new GetPowerBudgetCommand(ipAddress, protocol, transient);
                    var budgetResult = await Executor.ExecuteCommandAsync<PowerBudgetInfo[]>(
                        budgetCommand,
                        System.Threading.CancellationToken.None).ConfigureAwait(false);

                    // Only the first entry of the budget reply is used.
                    var firstBudget = budgetResult != null && budgetResult.Length > 0 ? budgetResult[0] : null;
                    if (firstBudget != null)
                        _budgetProvider.SetBudget(firstBudget.PowerBudget);
                }

                var command = new GetPowerRequestedCommand(ipAddress, protocol, transient);
                var result = await Executor.ExecuteCommandAsync<PoePowerInfo[]>(command, System.Threading.CancellationToken.None).ConfigureAwait(false);

                // A null or empty power reading makes the whole card unavailable, even when a
                // budget is cached.
                if (result != null && result.Length > 0)
                {
                    PowerInfoVisibility = Visibility.Visible;
                    // Adds PowerUsed across all returned entries. For example, 12.5, 30.0 and 3.0
                    // give 45.5, shown as "45.5 W".
                    var powerUsed = result.Sum(p => p.PowerUsed);
                    PoeUsage = $"{powerUsed:0.0} W";

                    var budget = _budgetProvider.Budget;
                    // The pattern rejects a null budget as well as zero or negative ones, which
                    // also keeps the division from dividing by zero. Example: 45.5 W used of a 370
                    // W budget gives (45.5 / 370) * 100 ≈ 12.3, shown as "12%", while
                    // PercentageValue keeps the unrounded value.
                    if (budget is > 0)
                    {
                        PowerBudget = $"{budget.Value} W";
                        var percentage = (powerUsed / budget.Value) * 100;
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
                    SetUnavailable();
                }
            }
            catch (Exception ex)
            {
                SetUnavailable();
                Log.Warn($"PoeUsageCard: Failed to refresh data. {GetDebugContext()} Error: {ex.Message}");
                // The card is reset and logged before rethrowing, so the caller still gets the
                // exception.
                throw;
            }
        }

        /// <summary>
        /// Common reset for every path that cannot show data. It blanks the budget text on screen
        /// but leaves the cached budget in the provider as it is.
        /// </summary>
        private void SetUnavailable()
        {
            PoeUsage = "N/A";
            PowerBudget = "N/A";
            PercentageUsed = "N/A";
            PercentageValue = 0;
            PowerInfoVisibility = Visibility.Collapsed;
            IsCardEnabled = false;
        }
    }
}
