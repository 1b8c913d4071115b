/*
 * Holds the UI state of one PoE port and mirrors it to the MCU through IPoeMcuClient. RefreshAsync
 * and LoadConfigAsync pull live readings and stored configuration from the device. The IsOn,
 * Priority and BudgetText setters push user edits back, each as a write followed by a read-back
 * that becomes the displayed value. Device-driven updates go through SetIsOnFromDevice,
 * SetPriorityFromDevice and SetBudgetFromDevice, which raise a suppress flag so the setters do not
 * echo the value back as a write. The policy given to SetActivePolicy decides how
 * RecomputeRequested derives the requested power.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalroRia.Configuration;
using ZalroRia.PoeMcu.Communication;
using ZalroRia.PoeMcu.Mvvm;
using ZalroRia.Utils;

namespace ZalroRia.PoeMcu.ViewModels
{
    /// <summary>
    /// One port on one resolved MCU: power switch, manual budget, budget
    /// priority. The power switch is single-flight; the latest user intent wins.
    /// Each write is logged with its read-back result.
    /// </summary>
    public sealed class PoePortViewModel : ObservableObject
    {
        private readonly IPoeMcuClient _client;
        private readonly int _portIndex;
        /// <summary>
        /// Token for the setter-triggered writes, which have no caller to supply one; cancelling it
        /// ends them without logging.
        /// </summary>
        private readonly CancellationToken _token;

        private bool _isOn;
        /// <summary>
        /// Last enable state the device confirmed; a failed toggle puts the switch back to this
        /// value.
        /// </summary>
        private bool _confirmedIsOn;
        /// <summary>
        /// Set only while SetIsOnFromDevice assigns IsOn, so that assignment does not start a
        /// write.
        /// </summary>
        private bool _suppressWrite;

        private bool _toggleInFlight;
        /// <summary>
        /// Latest switch value chosen while a toggle was running, or null when there is none. Only
        /// the newest value is kept.
        /// </summary>
        private bool? _pendingToggleDesired;

        private int? _priority;
        /// <summary>
        /// Last priority read from the device. It stays null until the first successful read, so a
        /// failure before then clears the selection.
        /// </summary>
        private int? _confirmedPriority;
        private bool _suppressPriorityWrite;
        private bool _isPriorityEnabled;
        /// <summary>
        /// Raw budget as read from the device. It can be 0, which the text box shows as
        /// DefaultEmptyBudgetWatts.
        /// </summary>
        private int _latestBudgetWatts;
        private bool _suppressBudgetWrite;
        private bool _configLoaded;
        private const int DefaultEmptyBudgetWatts = 10;
        /// <summary>
        /// Budgets typed outside 1..30 are refused here and never sent, although the client itself
        /// accepts 0..255.
        /// </summary>
        private const int MinBudgetWatts = 1;
        private const int MaxBudgetWatts = 30;
        /// <summary>
        /// Ranks 1 to 8, the same range the client's priority conversion produces.
        /// </summary>
        private static readonly int[] PriorityValues = Enumerable.Range(1, 8).ToArray();

        private string _powerText = "—";
        private double _latestClassWatts;
        private bool _isPdPowered;
        private string _requestedPowerText = "—";
        private PoePowerPolicy _activePolicy;
        private string _poeClassText = "—";
        private string _budgetText = "—";
        private bool _hasRefreshError;

        /// <summary>Set when the last refresh failed; every control locks.</summary>
        public bool HasRefreshError
        {
            get => _hasRefreshError;
            private set
            {
                // The three enabled-state properties are computed from this flag, so their change
                // notifications have to be raised by hand.
                if (SetProperty(ref _hasRefreshError, value))
                {
                    OnPropertyChanged(nameof(IsToggleEnabled));
                    OnPropertyChanged(nameof(IsBudgetEnabled));
                    OnPropertyChanged(nameof(IsPriorityEnabled));
                }
            }
        }

        /// <summary>The power switch is usable while the last refresh succeeded.</summary>
        public bool IsToggleEnabled => !_hasRefreshError;

        /// <summary>Raised after a budget change has been confirmed by the MCU.</summary>
        public event EventHandler BudgetChanged;

        /// <summary>Raised after a budget-priority write has been read back.</summary>
        public event EventHandler PriorityChanged;

        public PoePortViewModel(IPoeMcuClient client, int portIndex, CancellationToken token)
        {
            _client = client ?? throw new System.ArgumentNullException(nameof(client));
            _portIndex = portIndex;
            _token = token;
        }

        public int PortNumber => _portIndex + 1;
        public string DisplayName => $"Port {PortNumber}";

        public bool IsOn
        {
            get => _isOn;
            set
            {
                // ApplyToggleAsync is started without awaiting. It runs synchronously up to its
                // first await and then finishes on its own.
                if (SetProperty(ref _isOn, value) && !_suppressWrite)
                    ApplyToggleAsync(value);
            }
        }

        public string PowerText { get => _powerText; private set => SetProperty(ref _powerText, value); }

        public double LatestWatts { get; private set; }
        public string RequestedPowerText { get => _requestedPowerText; private set => SetProperty(ref _requestedPowerText, value); }
        public double LatestRequestedWatts { get; private set; }

        public string PoeClassText { get => _poeClassText; private set => SetProperty(ref _poeClassText, value); }

        public bool IsPdPowered { get => _isPdPowered; private set => SetProperty(ref _isPdPowered, value); }

        public IReadOnlyList<int> PriorityOptions => PriorityValues;

        public int? Priority
        {
            get => _priority;
            set
            {
                // Clearing the selection to null never writes.
                if (SetProperty(ref _priority, value) && !_suppressPriorityWrite && value.HasValue)
                    ApplyPriorityAsync(value.Value);
            }
        }

        public string BudgetText
        {
            get => _budgetText;
            set
            {
                // Every text change goes to ApplyBudgetAsync, which validates it and reverts the
                // box when needed.
                if (SetProperty(ref _budgetText, value) && !_suppressBudgetWrite)
                    ApplyBudgetAsync(value);
            }
        }

        public bool IsBudgetVisible => _activePolicy == PoePowerPolicy.RegisterBudget;
        public bool IsConfigLoaded => _configLoaded;

        public bool IsBudgetEnabled => _configLoaded && !_hasRefreshError;

        public bool IsPriorityEnabled
        {
            // The owner sets the stored flag, but a refresh error still overrides it.
            get => _isPriorityEnabled && !_hasRefreshError;
            set => SetProperty(ref _isPriorityEnabled, value);
        }

        /// <summary>Reads enabled, power and requested class. Never writes. Failure is swallowed.</summary>
        public async Task RefreshAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // All three reads finish before any property is touched, so a failure partway
                // leaves the old values until the catch clears them.
                bool enabled = await _client.GetPortEnabledAsync(_portIndex, cancellationToken).ConfigureAwait(true);
                PoePowerReading reading = await _client.GetPortPowerAsync(_portIndex, cancellationToken).ConfigureAwait(true);
                PoePortRequest requested = await _client.GetPortRequestedAsync(_portIndex, cancellationToken).ConfigureAwait(true);
                // A user toggle may be in flight; never fight the user mid-change.
                if (!_toggleInFlight)
                {
                    _confirmedIsOn = enabled;
                    SetIsOnFromDevice(enabled);
                }

                LatestWatts = reading.Watts;
                PowerText = $"{reading.Watts:0.0} W";
                _latestClassWatts = requested.Watts;
                IsPdPowered = requested != PoePortRequest.None;
                PoeClassText = requested.PoeClass?.ToString() ?? "—";
                // The requested power depends on both the new class watts and IsPdPowered, so it
                // is recomputed after both are set.
                RecomputeRequested();
                HasRefreshError = false;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                // Only the first failure in a row is logged; later failures find the flag already
                // set.
                if (!_hasRefreshError)
                    Log.Warn($"PoeMcu: Port {PortNumber} refresh failed: {ex.GetType().Name}: {ex.Message}");
                LatestWatts = 0d;
                PowerText = PortUnavailableText;
                _latestClassWatts = 0d;
                IsPdPowered = false;
                LatestRequestedWatts = 0d;
                RequestedPowerText = "—";
                PoeClassText = "—";
                HasRefreshError = true;
            }
        }

        /// <summary>
        /// Reads the committed per-port configuration. Unlike <see cref="RefreshAsync"/>,
        /// a failure is returned rather than swallowed, so the caller can leave the
        /// budget and priority controls locked instead of publishing a guess.
        /// </summary>
        public async Task<bool> LoadConfigAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Both reads finish before any state changes, so a failure leaves priority, budget
                // and the loaded flag as they were.
                int priority = await _client.GetPortPriorityAsync(_portIndex, cancellationToken).ConfigureAwait(true);
                int budget = await _client.GetPortBudgetWattsAsync(_portIndex, cancellationToken).ConfigureAwait(true);

                _confirmedPriority = priority;
                SetPriorityFromDevice(priority);
                SetBudgetFromDevice(budget);
                // Nothing here resets this flag, so once loaded the budget stays enabled unless a
                // refresh fails.
                _configLoaded = true;
                OnPropertyChanged(nameof(IsConfigLoaded));
                OnPropertyChanged(nameof(IsBudgetEnabled));
                // Under RegisterBudget the requested text stays a dash until the config is loaded,
                // so it is refreshed now.
                RecomputeRequested();
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        public void SetActivePolicy(PoePowerPolicy policy)
        {
            // There is no equality check: every call raises IsBudgetVisible and recomputes the
            // requested power.
            _activePolicy = policy;
            OnPropertyChanged(nameof(IsBudgetVisible));
            RecomputeRequested();
        }

        /// <summary>
        /// Reads the committed ranking for this port and populates
        /// <see cref="Priority"/> from the device. Throws on a transport or device
        /// failure; the caller (bulk refresh) decides how to surface it.
        /// </summary>
        public async Task<int> RefreshPriorityAsync(CancellationToken cancellationToken = default)
        {
            int priority = await _client.GetPortPriorityAsync(_portIndex, cancellationToken).ConfigureAwait(true);
            _confirmedPriority = priority;
            SetPriorityFromDevice(priority);
            return priority;
        }

        private async Task ApplyToggleAsync(bool desired)
        {
            // Single flight: a request made while a write is running only records its value, and
            // the running loop picks it up.
            if (_toggleInFlight)
            {
                _pendingToggleDesired = desired;
                return;
            }

            _toggleInFlight = true;
            try
            {
                bool target = desired;
                // Trace: the user switches on, then off, then on during the first write. The first
                // call writes on, and the two later calls leave pending at true. After the first
                // round, target becomes true and pending is not null, so the loop writes on again,
                // clears pending and stops. The intermediate off is never sent.
                do
                {
                    _pendingToggleDesired = null;
                    try
                    {
                        await _client.SetPortEnabledAsync(_portIndex, target, _token).ConfigureAwait(true);
                        bool confirmed = await _client.GetPortEnabledAsync(_portIndex, _token).ConfigureAwait(true);
                        _confirmedIsOn = confirmed;
                        // The switch shows what the device reports rather than what was requested,
                        // and a mismatch is logged as rejected.
                        SetIsOnFromDevice(confirmed);
                        string req = target ? "on" : "off";
                        string res = confirmed ? "on" : "off";
                        if (confirmed == target)
                            Log.Info($"PoeMcu: Port {PortNumber} PoE set to {req}: OK");
                        else
                            Log.Warn($"PoeMcu: Port {PortNumber} PoE set to {req}: rejected (device: {res})");
                    }
                    catch (OperationCanceledException) { return; }
                    catch (System.Exception ex)
                    {
                        // On a failed write or read, the switch returns to the last confirmed
                        // state and the return abandons any pending request.
                        SetIsOnFromDevice(_confirmedIsOn);
                        string req = target ? "on" : "off";
                        Log.Warn($"PoeMcu: Port {PortNumber} PoE set to {req}: FAILED ({ex.GetType().Name}: {ex.Message})");
                        PowerText = PortUnavailableText;
                        return;
                    }
                    // Pending is read after the round finishes, so the last request made wins.
                    target = _pendingToggleDesired ?? target;
                } while (_pendingToggleDesired != null);
            }
            finally
            {
                // Cleared on every exit, including cancellation and failure, so the next toggle
                // can start a new loop.
                _toggleInFlight = false;
            }
        }

        private void SetIsOnFromDevice(bool enabled)
        {
            // Assigning IsOn with this flag raised updates the UI and raises PropertyChanged
            // without starting a write.
            _suppressWrite = true;
            try
            {
                IsOn = enabled;
            }
            finally
            {
                _suppressWrite = false;
            }
        }

        private async Task ApplyPriorityAsync(int desired)
        {
            try
            {
                await _client.SetPortPriorityAsync(_portIndex, desired, _token).ConfigureAwait(true);
                // The read-back value, not the requested one, becomes the selection.
                int confirmed = await _client.GetPortPriorityAsync(_portIndex, _token).ConfigureAwait(true);
                _confirmedPriority = confirmed;
                SetPriorityFromDevice(confirmed);
                if (confirmed == desired)
                    Log.Info($"PoeMcu: Port {PortNumber} priority set to {desired}: OK");
                else
                    Log.Warn($"PoeMcu: Port {PortNumber} priority set to {desired}: rejected (device: {confirmed})");
                // Raised after every completed read-back, including one that shows the value was
                // rejected.
                PriorityChanged?.Invoke(this, System.EventArgs.Empty);
            }
            catch (OperationCanceledException) { }
            catch (System.Exception ex)
            {
                // Before any successful priority read this is null, which clears the selection
                // without writing.
                SetPriorityFromDevice(_confirmedPriority);
                Log.Warn($"PoeMcu: Port {PortNumber} priority set to {desired}: FAILED ({ex.GetType().Name}: {ex.Message})");
                PowerText = PortUnavailableText;
            }
        }

        private async Task ApplyBudgetAsync(string? text)
        {
            // Input such as "abc", "0" or "31" is refused, and the box resets to the last device
            // value before the setter returns, since no await has run yet.
            if (!int.TryParse(text, out int watts) || watts < MinBudgetWatts || watts > MaxBudgetWatts)
            {
                SetBudgetFromDevice(_latestBudgetWatts);
                return;
            }

            try
            {
                await _client.SetPortBudgetWattsAsync(_portIndex, watts, _token).ConfigureAwait(true);
                int confirmed = await _client.GetPortBudgetWattsAsync(_portIndex, _token).ConfigureAwait(true);
                // The box shows the read-back value, e.g. 25 when accepted; if the device holds 0,
                // it shows 10.
                SetBudgetFromDevice(confirmed);
                RecomputeRequested();
                BudgetChanged?.Invoke(this, System.EventArgs.Empty);
                Log.Info($"PoeMcu: Port {PortNumber} budget set to {watts} W: OK (confirmed: {confirmed} W)");
            }
            catch (OperationCanceledException) { }
            catch (System.Exception ex)
            {
                SetBudgetFromDevice(_latestBudgetWatts);
                Log.Warn($"PoeMcu: Port {PortNumber} budget set to {watts} W: FAILED ({ex.GetType().Name}: {ex.Message})");
                PowerText = PortUnavailableText;
            }
        }

        private void SetPriorityFromDevice(int? priority)
        {
            _suppressPriorityWrite = true;
            try
            {
                Priority = priority;
            }
            finally
            {
                _suppressPriorityWrite = false;
            }
        }

        private void SetBudgetFromDevice(int watts)
        {
            // The raw value is kept; only the text is replaced by the default when the value is
            // zero or below.
            _latestBudgetWatts = watts;
            _suppressBudgetWrite = true;
            try
            {
                BudgetText = EffectiveBudgetWatts.ToString();
            }
            finally
            {
                _suppressBudgetWrite = false;
            }
        }

        private void RecomputeRequested()
        {
            switch (_activePolicy)
            {
                case PoePowerPolicy.DetectedClass:
                    LatestRequestedWatts = _latestClassWatts;
                    RequestedPowerText = $"{_latestClassWatts:0.0} W";
                    break;
                case PoePowerPolicy.RegisterBudget:
                    if (!_configLoaded)
                    {
                        RequestedPowerText = "—";
                        LatestRequestedWatts = 0d;
                        break;
                    }

                    // This text uses the raw budget, so a stored 0 shows "0.0 W" here while
                    // BudgetText shows 10.
                    RequestedPowerText = $"{(double)_latestBudgetWatts:0.0} W";
                    // The budget is shown whether or not a PD is attached, but it only counts as
                    // requested power while one is powered. For example, budget 12 with no PD
                    // gives "12.0 W" and 0.
                    LatestRequestedWatts = IsPdPowered ? (double)_latestBudgetWatts : 0d;
                    break;
                // ActualConsumption and any other policy report no requested power.
                default:
                    LatestRequestedWatts = 0d;
                    RequestedPowerText = "—";
                    break;
            }
        }

        private int EffectiveBudgetWatts =>
            _latestBudgetWatts <= 0 ? DefaultEmptyBudgetWatts : _latestBudgetWatts;

        /// <summary>
        /// Falls back to English text when no translation is loaded.
        /// </summary>
        private static string PortUnavailableText =>
            AppInfo.Translation?.SwitchDashBoard?.McuPortUnavailable ?? "Port unavailable.";
    }
}
