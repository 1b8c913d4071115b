/*
 * Shows and controls a bank of PoE ports through an MCU client. It builds one port view model per
 * client port, polls them on a fixed timer, and sums consumed and requested wattage against a
 * fixed budget. StartAsync checks first that the driver is present, awaits one refresh, then
 * starts the background poll. Each refresh first retries loading the power policy and any unloaded
 * port configuration. Policy changes are written to the device and confirmed by readback, and
 * priority changes start a coalesced resync that reads until the device's priority values stop
 * shifting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.PoeMcu.Communication;
using ZalroRia.PoeMcu.Mvvm;
using ZalroRia.Telemetry;
using ZalroRia.Utils;

namespace ZalroRia.PoeMcu.ViewModels;

public sealed class PoeMcuViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Period of the background poll. PeriodicTimer does not tick at once, so the first poll comes
    /// one interval after StartAsync's own refresh.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Delay between priority snapshots while the device finishes reordering. With the snapshot cap
    /// below, one settle pass waits at most 12 × 60 ms = 720 ms plus read time.
    /// </summary>
    private static readonly TimeSpan PriorityReshufflePollInterval = TimeSpan.FromMilliseconds(60);
    private const int PriorityReshuffleMaxSnapshots = 12;
    /// <summary>
    /// Copy of _cts.Token handed to every port and loop, so the single Cancel in Dispose reaches
    /// all of them.
    /// </summary>
    private readonly CancellationToken _token;
    /// <summary>
    /// Fixed budget the percentages are computed against; for example, 52.5 W consumed gives 50%.
    /// </summary>
    private const double PowerBudgetWattsValue = 105.0;
    private readonly IPoeMcuClient _client;
    private readonly ITelemetryService _telemetryService;
    private readonly CancellationTokenSource _cts = new();
    private double _totalConsumedWatts;
    private double _totalRequestedWatts;
    private string _totalPowerText = "—";
    private string _totalRequestedPowerText = "—";
    private bool _hasPageError;
    private bool _isBudgetColumnVisible;
    private PortBulkActionOption? _selectedBulkAction;
    private PowerPolicyOption? _selectedPolicy;
    /// <summary>
    /// Set while a device readback is pushed into SelectedPolicy, so that echo is not written back
    /// to the device as a user choice.
    /// </summary>
    private bool _suppressPolicyWrite;
    private bool _policyLoaded;
    private bool _policyBusy;
    private bool _priorityBusy;
    /// <summary>
    /// Records that a priority change arrived while a resync pass was running, so the running loop
    /// does one more pass instead of a second resync starting alongside it.
    /// </summary>
    private bool _priorityResyncRequested;
    private bool _driverUnavailable;
    private bool _disposed;

    public IReadOnlyList<PortBulkActionOption> BulkActions { get; } = PortBulkActionOption.All;

    public PoeMcuViewModel(IPoeMcuClient client, ITelemetryService telemetryService)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(telemetryService);

        _client = client;
        _telemetryService = telemetryService;
        // Must be assigned before the ports are created below; otherwise each port would capture a
        // default token that is never cancelled.
        _token = _cts.Token;

        var portViewModels = new ObservableCollection<PoePortViewModel>(
            Enumerable.Range(0, client.PortCount)
                .Select(index => new PoePortViewModel(client, index, _token)));
        foreach (var port in portViewModels)
        {
            // A budget edit only changes the requested total, so that total is recomputed at once
            // instead of at the next poll.
            port.BudgetChanged += (_, _) => UpdateRequestedTotal();
            // A change of any port's priority triggers a resync of all port priorities.
            port.PriorityChanged += (_, _) => _ = RefreshAllPrioritiesAsync();
        }
        Ports = new ReadOnlyObservableCollection<PoePortViewModel>(portViewModels);
        // Rows are split on each port's own PortNumber parity, not on the index passed to its
        // constructor.
        TopRowPorts = Ports.Where(port => port.PortNumber % 2 == 1).ToList();
        BottomRowPorts = Ports.Where(port => port.PortNumber % 2 == 0).ToList();
    }

    public ReadOnlyObservableCollection<PoePortViewModel> Ports { get; }

    /// <summary>Odd-numbered ports (1,3,…,23) rendered as the top row.</summary>
    public IReadOnlyList<PoePortViewModel> TopRowPorts { get; }

    /// <summary>Even-numbered ports (2,4,…,24) rendered as the bottom row.</summary>
    public IReadOnlyList<PoePortViewModel> BottomRowPorts { get; }

    public PortBulkActionOption? SelectedBulkAction
    {
        get => _selectedBulkAction;
        set
        {
            // SetProperty returns false when the same value is set again, and the null from the
            // deferred reset fails the pattern. The dialog and port writes therefore happen only
            // for a new non-null choice.
            if (SetProperty(ref _selectedBulkAction, value) && value is { } action)
            {
                if (ConfirmBulkAction(action))
                {
                    var kind = action.Enable ? "enable" : "disable";
                    Log.Info($"PoeMcu: Bulk action — {kind} all ports ({Ports.Count} ports)");
                    foreach (var port in Ports)
                    {
                        port.IsOn = action.Enable;
                    }
                }

                // Reset the ComboBox text after the selection completes, so it shows the default
                // "Ports" label again rather than the selected action's content.
                Application.Current?.Dispatcher.BeginInvoke(
                    () => SelectedBulkAction = null);
            }
        }
    }

    /// <summary>Shows the custom dark warning dialog confirming the bulk port action.</summary>
    /// <returns>True when the operator confirmed; otherwise false.</returns>
    private static bool ConfirmBulkAction(PortBulkActionOption action)
    {
        var dashboard = AppInfo.Translation?.SwitchDashBoard;
        string title = action.Enable
            ? dashboard?.PortMessageOnTitle ?? "Ports On"
            : dashboard?.PortMessageOffTitle ?? "Ports Off";
        string message = action.Enable
            ? dashboard?.PortOnMessage ?? "This will turn on all ports."
            : dashboard?.PortOffMessage ?? "This will turn off all ports.";

        // Any result other than OK counts as a refusal, and all ports are left untouched.
        return UIManager.MessageBox(
                   message,
                   title,
                   MessageBoxButton.OKCancel,
                   CustomMessageBoxWindow.MessageBoxIcon.Warning)
               == MessageBoxResult.OK;
    }

    public string TotalPowerText
    {
        get => _totalPowerText;
        private set => SetProperty(ref _totalPowerText, value);
    }

    public string TotalRequestedPowerText
    {
        get => _totalRequestedPowerText;
        private set => SetProperty(ref _totalRequestedPowerText, value);
    }

    /// <summary>True when the driver binary is absent; hides the PoE page content.</summary>
    public bool IsDriverUnavailable => _driverUnavailable;

    public bool IsPageContentVisible => !_driverUnavailable;

    public bool HasPageError
    {
        get => _hasPageError;
        private set
        {
            // The dependent enable flags are re-announced only when the error state actually
            // flips.
            if (SetProperty(ref _hasPageError, value))
            {
                OnPropertyChanged(nameof(IsPortControlEnabled));
                OnPropertyChanged(nameof(IsPolicyEnabled));
            }
        }
    }

    /// <summary>Port controls are blocked only on a page (MCU) error.</summary>
    public bool IsPortControlEnabled => !_hasPageError;

    /// <summary>
    /// The “requested power by the ports” metric is hidden in the auto-control policy.
    /// </summary>
    public bool IsRequestedPowerAvailable =>
        _selectedPolicy is null || _selectedPolicy.Policy != PoePowerPolicy.ActualConsumption;

    // The port column shows the requested value only where the metric is available.
    public string RequestedValueText => IsRequestedPowerAvailable ? TotalRequestedPowerText : "N/A";

    public double PowerBudgetWatts => PowerBudgetWattsValue;

    public string PowerBudgetText => $"{PowerBudgetWattsValue:0} W";

    /// <summary>
    /// Clamped so the bar stays in range: 120 W over the 105 W budget is 114.3%, shown as 100%.
    /// </summary>
    public double ConsumedPercent => Math.Clamp(_totalConsumedWatts / PowerBudgetWattsValue * 100.0, 0, 100);

    public double RequestedPercent => Math.Clamp(_totalRequestedWatts / PowerBudgetWattsValue * 100.0, 0, 100);

    public string ConsumedPercentText => $"{ConsumedPercent:0}%";

    public string RequestedPercentText => $"{RequestedPercent:0}%";

    /// <summary>Budget column is shown only in the register-budget policy.</summary>
    public bool IsBudgetColumnVisible
    {
        get => _isBudgetColumnVisible;
        private set => SetProperty(ref _isBudgetColumnVisible, value);
    }

    // ── Power policy ──────────────────────────────────────────────────

    public IReadOnlyList<PowerPolicyOption> PolicyOptions => PowerPolicyOption.All;

    /// <summary>
    /// The policy selector stays locked until the device policy has been read once, while a write
    /// and readback are in flight, and while the page is in error.
    /// </summary>
    public bool IsPolicyEnabled => _policyLoaded && !_policyBusy && !_hasPageError;

    public PowerPolicyOption? SelectedPolicy
    {
        get => _selectedPolicy;
        set
        {
            if (SetProperty(ref _selectedPolicy, value))
            {
                // Only a user selection reaches the device, because device readbacks arrive with
                // _suppressPolicyWrite set; a null selection writes nothing.
                if (!_suppressPolicyWrite && value is not null)
                {
                    _ = ApplyPolicyAsync(value.Policy);
                }
            }
            // Raised on every set, even when the value is unchanged, so the requested-power
            // display follows the policy.
            OnPropertyChanged(nameof(IsRequestedPowerAvailable));
            OnPropertyChanged(nameof(RequestedValueText));
        }
    }

    // ── Lifecycle ─────────────────────────────────────────────────────

    public async Task StartAsync()
    {
        // Without the driver the page is hidden and neither a refresh nor polling is started.
        if (!_client.IsDriverAvailable())
        {
            Log.Error("PoeMcu: PoE controller driver (SPBDRIVER) not found. PoE management page will not be available.");
            _telemetryService.SetTelemetryRecord(_telemetryService.CreateTelemetryRecord(TelemetryCategory.PoeMcuViewModel, "PoeMcuDriverNotFound"));
            _driverUnavailable = true;
            OnPropertyChanged(nameof(IsDriverUnavailable));
            OnPropertyChanged(nameof(IsPageContentVisible));
            return;
        }

        try
        {
            // Awaited so the opening telemetry below reflects the first device state. A
            // cancellation here comes from disposal, and the poll is then never started.
            await RefreshAllAsync(_token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (!HasPageError)
        {
            // Counted only when the first refresh did not leave every port in error.
            var onCount = Ports.Count(p => p.IsOn);
            _telemetryService.SetTelemetryRecord(_telemetryService.CreateTelemetryRecord(
                TelemetryCategory.PoeMcuViewModel,
                "PoeMcuPageOpened",
                properties: new TelemetryProperties
                {
                    [TelemetryProperty.PoeMcuPortCount] = Ports.Count.ToString(),
                    [TelemetryProperty.PoeMcuPortsOnCount] = onCount.ToString()
                }));
        }

        // Not awaited; the loop runs until the shared token is cancelled.
        _ = PollAsync(_token);
    }

    private async Task HealConfigAsync(CancellationToken cancellationToken)
    {
        // Retried on every refresh until a policy read succeeds, so a device unreachable at start
        // is picked up later.
        if (!_policyLoaded)
        {
            await LoadPolicyAsync(cancellationToken).ConfigureAwait(true);
        }

        foreach (var port in Ports)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!port.IsConfigLoaded)
            {
                await port.LoadConfigAsync(cancellationToken).ConfigureAwait(true);
            }
        }

        // Newly loaded configurations can change requested watts and whether priority editing may
        // be enabled, so both are recomputed after the pass.
        UpdateRequestedTotal();
        UpdatePriorityEnabledState();
    }

    /// <summary>
    /// Enables or disables the "Port priority" control on all ports: it is enabled only when the
    /// configurations of all ports are loaded and no priority resync is running.
    /// </summary>
    private void UpdatePriorityEnabledState()
    {
        // A single port with an unloaded configuration disables priority editing on every port.
        var available = !_priorityBusy && Ports.All(static port => port.IsConfigLoaded);
        foreach (var port in Ports)
        {
            port.IsPriorityEnabled = available;
        }
    }

    private async Task<bool> LoadPolicyAsync(CancellationToken cancellationToken)
    {
        try
        {
            var policy = await _client.GetPowerPolicyAsync(cancellationToken).ConfigureAwait(true);
            // A policy value missing from the options list yields null, which clears the selection
            // and makes IsRequestedPowerAvailable true.
            var option = PolicyOptions.FirstOrDefault(o => o.Policy == policy);
            SetSelectedPolicyFromDevice(option);
            foreach (var port in Ports)
            {
                port.SetActivePolicy(policy);
            }
            // The budget column follows the policy read from the device, not the user's selection.
            IsBudgetColumnVisible = policy == PoePowerPolicy.RegisterBudget;
            _policyLoaded = true;
            OnPropertyChanged(nameof(IsPolicyEnabled));
            UpdateRequestedTotal();
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates so that callers stop. Any other failure returns false and
            // leaves _policyLoaded as it was, so HealConfigAsync tries again on the next refresh.
            throw;
        }
        catch
        {
            return false;
        }
    }

    private async Task ApplyPolicyAsync(PoePowerPolicy desired)
    {
        _policyBusy = true;
        OnPropertyChanged(nameof(IsPolicyEnabled));
        try
        {
            try
            {
                // A failed write is not taken as final; the readback below decides the outcome.
                await _client.SetPowerPolicyAsync(desired, _token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                // The MCU may not confirm the policy; verify its actual state below.
            }

            // The readback also resets SelectedPolicy to the device value through
            // SetSelectedPolicyFromDevice, so a refused change reverts the selector without a new
            // write.
            var confirmed = await LoadPolicyAsync(_token).ConfigureAwait(true);
            if (!confirmed)
            {
                Log.Warn($"PoeMcu: Power policy set to {desired}: readback failed — cannot confirm");
            }
            else if (_selectedPolicy?.Policy == desired)
            {
                Log.Info($"PoeMcu: Power policy set to {desired}: OK");
                _telemetryService.SetTelemetryRecord(_telemetryService.CreateTelemetryRecord(
                    TelemetryCategory.PoeMcuViewModel,
                    "PoeMcuPowerPolicyChanged",
                    properties: new TelemetryProperties
                    {
                        [TelemetryProperty.PoeMcuPolicy] = desired.ToString()
                    }));
            }
            else
            {
                // Reached when the readback succeeded but the device reports another policy, or
                // one not found in the options list.
                var confirmedName = _selectedPolicy?.Policy.ToString() ?? "unknown";
                Log.Warn($"PoeMcu: Power policy set to {desired}: FAILED (confirmed: {confirmedName})");
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown.
        }
        finally
        {
            // Cleared in finally so the selector is re-enabled after cancellation or a failed
            // readback as well.
            _policyBusy = false;
            OnPropertyChanged(nameof(IsPolicyEnabled));
        }
    }

    private void SetSelectedPolicyFromDevice(PowerPolicyOption? option)
    {
        // The flag is reset in finally, so an exception thrown from a property-changed handler
        // cannot leave device writes suppressed.
        _suppressPolicyWrite = true;
        try
        {
            SelectedPolicy = option;
        }
        finally
        {
            _suppressPolicyWrite = false;
        }
    }

    private async Task PollAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(RefreshInterval);

        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                // Each refresh is awaited inside the loop, so a slow device delays the next tick
                // instead of overlapping refreshes; PeriodicTimer folds ticks missed in the
                // meantime into one.
                await RefreshAllAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown.
        }
    }

    private async Task RefreshAllAsync(CancellationToken cancellationToken)
    {
        await HealConfigAsync(cancellationToken).ConfigureAwait(true);

        // Ports are read one after another, so one refresh takes the sum of all the port reads.
        foreach (var port in Ports)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await port.RefreshAsync(cancellationToken);
        }

        var totalConsumedWatts = Ports.Sum(port => port.LatestWatts);
        _totalConsumedWatts = totalConsumedWatts;
        TotalPowerText = $"{totalConsumedWatts:0.0} W";
        OnPropertyChanged(nameof(ConsumedPercent));
        OnPropertyChanged(nameof(ConsumedPercentText));
        UpdateRequestedTotal();

        // The page error needs every port to fail, and a single successful read clears it. With
        // zero ports it is never shown.
        var shouldShowError = Ports.Count > 0 && Ports.All(p => p.HasRefreshError);
        // The log and telemetry fire only on the change into the error state, not on every failing
        // poll.
        if (shouldShowError && !_hasPageError)
        {
            Log.Warn("PoeMcu: All port reads failed. MCU may be unreachable.");
            _telemetryService.SetTelemetryRecord(_telemetryService.CreateTelemetryRecord(TelemetryCategory.PoeMcuViewModel, "PoeMcuAllPortsError"));
        }
        HasPageError = shouldShowError;
    }

    private void UpdateRequestedTotal()
    {
        // Sums every port regardless of policy; under ActualConsumption, RequestedValueText hides
        // the figure as N/A.
        var total = Ports.Sum(port => port.LatestRequestedWatts);
        _totalRequestedWatts = total;
        TotalRequestedPowerText = $"{total:0.0} W";
        OnPropertyChanged(nameof(RequestedPercent));
        OnPropertyChanged(nameof(RequestedPercentText));
        OnPropertyChanged(nameof(RequestedValueText));
    }

    /// <summary>
    /// Refreshes the “Port priority” coefficients of all ports after a priority configuration
    /// change or a port toggle. With the coalescing pattern, at most one refresh runs at a time,
    /// and a change arrived during it results in exactly one extra refresh; so every change is
    /// reached by a refresh without a query storm.
    /// </summary>
    private async Task RefreshAllPrioritiesAsync()
    {
        // A call during a running pass only sets the flag and returns; the running loop picks the
        // request up.
        if (_priorityBusy)
        {
            _priorityResyncRequested = true;
            return;
        }

        _priorityBusy = true;
        // Priority controls stay disabled for the whole resync.
        UpdatePriorityEnabledState();
        try
        {
            do
            {
                // Cleared before each pass, so a change arriving during the pass sets it again and
                // forces one more iteration.
                _priorityResyncRequested = false;
                await SettlePrioritiesAsync().ConfigureAwait(true);
            }
            while (_priorityResyncRequested);
        }
        catch (OperationCanceledException)
        {
            // Shutdown.
        }
        finally
        {
            // The finally block restores the flag and the controls after cancellation too.
            _priorityBusy = false;
            UpdatePriorityEnabledState();
        }
    }

    /// <summary>
    /// Waits for the device to settle its shifting into registers: reads snapshots until two
    /// consecutive ones match, bounded to a few attempts.
    /// </summary>
    private async Task SettlePrioritiesAsync()
    {
        int[]? previous = null;
        for (int snapshot = 0; snapshot < PriorityReshuffleMaxSnapshots; snapshot++)
        {
            // Example: reads of [2,1,3], then [1,2,3], then [1,2,3] stop after the third read. If
            // no two consecutive reads match within 12 snapshots, the method returns without
            // error.
            var current = await ReadPrioritySnapshotAsync().ConfigureAwait(true);
            if (previous is not null && current.AsSpan().SequenceEqual(previous))
            {
                return;
            }

            previous = current;
            // Cancelling _token ends the delay with OperationCanceledException, which
            // RefreshAllPrioritiesAsync treats as shutdown.
            await Task.Delay(PriorityReshufflePollInterval, _token).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Reads the current priority values of all ports without cancelling the whole snapshot when
    /// one read fails; a failed read is recorded as -1.
    /// </summary>
    private async Task<int[]> ReadPrioritySnapshotAsync()
    {
        var values = new int[Ports.Count];
        for (int i = 0; i < Ports.Count; i++)
        {
            try
            {
                // Ports are read in index order, one at a time; only cancellation stops the
                // snapshot.
                values[i] = await Ports[i].RefreshPriorityAsync(_token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // -1 is compared like any other value, so a port that fails in two consecutive
                // snapshots still counts as unchanged.
                values[i] = -1;
            }
        }

        return values;
    }

    public void Dispose()
    {
        // Later calls return early, so the token source is cancelled and disposed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Ends the poll loop, the settle delays and the port operations that received _token.
        _cts.Cancel();
        _cts.Dispose();
    }
}
