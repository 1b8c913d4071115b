using System.Net;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils.Interfaces;
using ZalroRia.Telemetry;
using ZalroRia.Utils;

namespace ZalroRia.SwitchUtils;

/// <summary>
/// Orchestration object that holds SwitchDetection, ProtocolResolver, and
/// SwitchAuthenticationChecker and tracks the state of the monitored switch.
/// </summary>
public class SwitchMonitor : IDisposable
{
    private readonly SwitchDetection              _detection;
    private readonly ProtocolResolver      _protocolResolver;
    private readonly SwitchAuthenticationChecker  _authChecker;
    private readonly ISwitchDiscoveryPrompt       _prompt;
    private readonly ISubnetMismatchPrompt        _subnetPrompt;
    private readonly ITelemetryService            _telemetry;
    private readonly TimeSpan                     _offlineInterval;
    private readonly TimeSpan                     _onlineInterval;
    private const    int                          MaxDetectionAttempts = 30;
    private static readonly TimeSpan RebootGracePeriod = TimeSpan.FromSeconds(30);

    // How long after the user presses "Continue searching" to avoid re-prompting while the
    // window is collapsed and another detection cycle finishes.
    private readonly TimeSpan                    _continueSearchCooldown;
    private readonly object                      _startLock = new object();
    private          CancellationTokenSource?    _cts;
    private          Task?                       _loopTask;
    private          bool                        _disposed;
    private          int                         _detectionAttempts;
    private          string?                     _ipAddress;
    private          string?                     _protocol;
    private          bool                        _isOnline;
    private          bool                        _isAuthenticated;
    private          bool                        _isRebooting;
    private          bool                        _isDetectionExpired;
    /// <summary>True when the switch was detected on a different broadcast subnet
    /// than the PC's Ethernet adapter. Reachable but unconfigurable from this NIC.</summary>
    public bool IsSubnetMismatch { get; private set; }
    /// <summary>Local IP on the failing adapter. Populated when
    /// <see cref="IsSubnetMismatch"/> is true; null otherwise.</summary>
    public string? LocalIpOnRoute { get; private set; }
    /// <summary>Subnet mask on the failing adapter. Same nullability as
    /// <see cref="LocalIpOnRoute"/>.</summary>
    public string? LocalSubnetMaskOnRoute { get; private set; }

    private bool         _subnetPromptShownThisCycle;
    private DateTime?    _rebootStartTime;
    private DateTime     _continueSearchSuppressUntil = DateTime.MinValue;

    public SwitchMonitor(
        SwitchDetection detection,
        ProtocolResolver protocolResolver,
        SwitchAuthenticationChecker authChecker,
        ISwitchDiscoveryPrompt prompt,
        ISubnetMismatchPrompt subnetPrompt,
        ITelemetryService telemetry,
        TimeSpan? offlineInterval = null,
        TimeSpan? onlineInterval = null,
        TimeSpan? continueSearchCooldown = null)
    {
        _detection        = detection       ?? throw new ArgumentNullException(nameof(detection));
        _protocolResolver = protocolResolver ?? throw new ArgumentNullException(nameof(protocolResolver));
        _authChecker      = authChecker    ?? throw new ArgumentNullException(nameof(authChecker));
        _prompt           = prompt         ?? throw new ArgumentNullException(nameof(prompt));
        _subnetPrompt     = subnetPrompt   ?? throw new ArgumentNullException(nameof(subnetPrompt));
        _telemetry        = telemetry      ?? throw new ArgumentNullException(nameof(telemetry));
        _offlineInterval  = offlineInterval  ?? TimeSpan.FromSeconds(15);
        _onlineInterval   = onlineInterval   ?? TimeSpan.FromSeconds(5);
        _continueSearchCooldown = continueSearchCooldown ?? TimeSpan.FromSeconds(20);
    }

    /// <summary>
    /// Event raised when the monitored switch connection state changes.
    /// </summary>
    public event EventHandler? SwitchStateChanged;

    /// <summary>
    /// Event raised when the authentication state changes.
    /// </summary>
    public event EventHandler? AuthenticationStateChanged;

    /// <summary>Gets or sets the IP address used for device discovery and connection.</summary>
    public string? IpAddress
    {
        get => _ipAddress;
        private set
        {
            // Saving happens only on a real change, so repeated assignments of the same address do
            // not rewrite the registry.
            if (_ipAddress == value) return;
            _ipAddress = value;
            // Store any time IP changes.
            SaveSwitchIpToRegistry(_ipAddress);
            Log.Debug($"Switch IP Address updated to: {_ipAddress}");
        }
    }

    /// <summary>Gets or sets a value indicating whether the switch device is currently online and reachable.</summary>
    public bool IsOnline
    {
        get => _isOnline;
        private set
        {
            if (_isOnline == value) return;
            _isOnline = value;
            Log.Debug($"Online state updated to: {_isOnline}");
        }
    }

    /// <summary>Gets or sets a value indicating whether the system is authenticated with the switch.</summary>
    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set
        {
            if (_isAuthenticated == value) return;
            _isAuthenticated = value;
        }
    }

    /// <summary>Gets or sets a value indicating whether the switch device is currently rebooting.</summary>
    public bool IsRebooting
    {
        get => _isRebooting;
        private set
        {
            if (_isRebooting == value) return;
            _isRebooting = value;
            Log.Debug($"Rebooting state updated to: {_isRebooting}");

            if (_isRebooting)
            {
                // Start a grace period during which the switch will be treated as offline
                _rebootStartTime = DateTime.UtcNow;
                // Immediately mark as offline and unauthenticated to trigger UI updates
                IsOnline = false;
                IsAuthenticated = false;
                OnSwitchStateChanged();
            }
        }
    }

    /// <summary>Gets or sets the communication protocol currently used to communicate with the switch device.</summary>
    public string Protocol
    {
        // With no resolved protocol, callers get "https-relaxed", so GetProtocol never returns
        // null.
        get => _protocol ?? "https-relaxed";
        private set
        {
            if (_protocol == value) return;
            _protocol = value;
            Log.Debug($"Protocol updated to {_protocol}");
        }
    }

    /// <summary>
    /// Gets a value indicating whether switch detection has expired after reaching the maximum allowed attempts.
    /// </summary>
    public bool IsDetectionExpired
    {
        get => _isDetectionExpired;
        private set
        {
            if (_isDetectionExpired == value) return;
            _isDetectionExpired = value;
            OnSwitchStateChanged();
        }
    }

    /// <summary>Gets the current IP address of the selected switch device.</summary>
    /// <returns>The IP address string, or null if no device is selected.</returns>
    public string? GetIpAddress() => IpAddress;

    /// <summary>Gets the communication protocol currently in use by the selected switch.</summary>
    /// <returns>The protocol string (e.g., "http", "https", "https-relaxed").</returns>
    public string? GetProtocol() => Protocol;

    /// <summary>Sets the authentication state after the user has been authenticated with the switch.</summary>
    /// <param name="isAuthenticated">True if authentication was successful; false if authentication failed.</param>
    public void SetAuthenticationState(bool isAuthenticated)
    {
        IsAuthenticated = isAuthenticated;
    }

    /// <summary>Marks the switch as currently rebooting, which triggers UI updates.</summary>
    public void StartReboot()
    {
        IsRebooting = true;
    }

    /// <summary>
    /// Clears the rebooting state and restarts monitoring to re-detect the switch device.
    /// </summary>
    public void ClearRebootAndRestart()
    {
        IsRebooting = false;
        StartMonitoring();
    }

    /// <summary>
    /// Starts monitoring loop and updates ui to reflect current monitoring state. The previous
    /// loop is cancelled before the new one begins, so two monitor loops do not keep running
    /// side-by-side and flap UI text.
    /// </summary>
    public void StartMonitoring()
    {
        CancellationTokenSource? oldCts;
        bool bouncedSubnetState = false;
        lock (_startLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, nameof(SwitchMonitor));

            // Every restart reloads the address from the registry. Any in-memory address the
            // registry did not keep is replaced by the saved value or the default.
            IpAddress = LoadLastKnownIp();

            oldCts = _cts;
            var oldTask = _loopTask;
            _cts = new CancellationTokenSource();

            // Signal the previous loop to cancel
            oldCts?.Cancel();

            // The attempt budget of MaxDetectionAttempts starts over on every manual restart.
            _detectionAttempts = 0;

            // Clear transient failure states and re-arm the per-cycle prompt guard so
            // the user actually sees the message again after a manual refresh / sticky
            // bypass. The UI is re-rendered via OnSwitchStateChanged below.
            bouncedSubnetState = IsSubnetMismatch || IsDetectionExpired;
            ClearSubnetMismatch();
            // Setting this to false raises SwitchStateChanged from inside the lock whenever the
            // flag was set. The bounce check below may raise the event a second time.
            IsDetectionExpired = false;

            try
            {
                // start the loop
                _loopTask = MonitorLoopAsync(_cts.Token);
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to start monitor loop: {ex.Message}");
                // Ensure we don't leave stale state behind
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
                throw;
            }

            // Attach observers to the old task BEFORE disposing its CTS so a faulted/canceled
            // task cannot tear down its grace-period delay with "provided token has already been
            // disposed" before our continuations run.
            if (oldCts != null)
            {
                if (oldTask is { } ot)
                {
                    // This continuation runs only when the old task faulted. Reading t.Exception
                    // marks the fault as observed, so it is not reported later as an unobserved
                    // task exception.
                    _ = ot.ContinueWith(t =>
                    {
                        Log.Debug("Old monitor loop faulted during restart: " + t.Exception?.GetBaseException()?.Message);
                        _ = t.Exception; // mark observed
                    }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                    // Add continuation to dispose the old CTS once the old task has settled.
                    _ = ot.ContinueWith(t =>
                    {
                        try { oldCts.Dispose(); }
                        catch (Exception ex) { Log.Error("Error disposing old CTS: " + ex.Message); }
                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }
                else
                {
                    // No old task? Dispose immediately.
                    try { oldCts.Dispose(); }
                    catch (Exception ex) { Log.Error("Error disposing old CTS (no old task): " + ex.Message); }
                }
            }

            _ = _loopTask.ContinueWith(t =>
            {
                Log.Debug("Monitor loop faulted: " + t.Exception?.GetBaseException()?.Message);
            }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            _ = _loopTask.ContinueWith(_ => Log.Debug("Monitor loop ended normally."), CancellationToken.None, TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        // Raised outside the lock so handlers cannot deadlock by calling back into
        // StartMonitoring.
        if (bouncedSubnetState)
            OnSwitchStateChanged();
    }

    /// <summary>
    /// Stops the switch monitoring loop and releases all resources.
    /// </summary>
    public void Dispose()
    {
        // Dispose takes the same lock as StartMonitoring, so a restart cannot install a new CTS
        // and loop after disposal has begun. A second call returns at once because of the
        // _disposed flag.
        Task? taskToWait;
        CancellationTokenSource? ctsToDispose;

        lock (_startLock)
        {
            if (_disposed) return;
            _disposed = true;

            ctsToDispose = _cts;
            _cts = null;

            ctsToDispose?.Cancel();          // tell loop to exit
            taskToWait = _loopTask;
            _loopTask  = null;
        }

        if (taskToWait is not null)
        {
            try
            {
                // Wait a little for clean shutdown
                if (!taskToWait.Wait(TimeSpan.FromSeconds(2)))
                    Log.Debug("Warning: Monitor loop did not complete within timeout.");
            }
            catch (AggregateException ae)
            {
                // Cancellation is the expected way for the loop to end here, so only other
                // exceptions are logged.
                if (ae.InnerExceptions.Any(e => e is not OperationCanceledException))
                    Log.Error("Monitor loop threw during disposal: " + ae.GetBaseException().Message);
            }
        }

        ctsToDispose?.Dispose();
        GC.SuppressFinalize(this);
    }

    private async Task MonitorLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The snapshot is taken before the mode step, so NotifyStateChangeIfNeeded raises
                // the event once for each iteration that changed anything.
                var previousState = SnapshotState();

                // This runs before the online check, so after StartReboot the loop waits out the
                // 30-second grace period instead of pinging a switch that is going down.
                await HandleRebootGracePeriodIfNeededAsync(ct);

                bool exitLoop;

                if (IsOnline)
                {
                    // ───── ONLINE VERIFIER MODE ─────
                    exitLoop = await RunOnlineHeartbeatModeAsync(ct);
                }
                else
                {
                    // ───── OFFLINE DETECTION MODE ─────
                    exitLoop = await RunOfflineDetectionModeAsync(ct);
                }

                // When a mode returns true the loop stops for good. Only StartMonitoring or
                // ClearRebootAndRestart starts it again.
                if (exitLoop) break;

                // Notify UI if state changed during this iteration
                NotifyStateChangeIfNeeded(previousState);
            }
        }
        finally
        {
            // If we leave the loop without an explicit cancellation while still flagged as
            // rebooting (e.g. MaxDetectionAttempts exhausted, or an unrecoverable in-loop error),
            // the sidebar would stay locked at "Rebooting switch…" forever with no counter, so
            // the user has no way out. Release the flag and surface a discovery-expired state.
            ReleaseRebootFlagOnLoopExit(ct);
        }
    }

    internal void ReleaseRebootFlagOnLoopExit(CancellationToken ct)
    {
        // When the loop ends through cancellation, a new loop or Dispose has taken over, so the
        // reboot flag is left alone.
        if (ct.IsCancellationRequested) return;
        if (!IsRebooting) return;

        Log.Warn(
            $"Monitor loop ended without cancellation while still rebooting; releasing reboot flag " +
            $"so recovery controls become available. Ip={IpAddress}, DetectionAttempts={_detectionAttempts}.");

        // ClearRebootFlag already raises the event through IsRebooting, and setting
        // IsDetectionExpired raises it only on a change. The extra raise covers the case where the
        // flag was already true and setting it again does nothing.
        bool changed = IsDetectionExpired;
        ClearRebootFlag();
        IsDetectionExpired = true;
        if (changed) OnSwitchStateChanged();
    }

    internal async Task HandleRebootGracePeriodIfNeededAsync(CancellationToken ct)
    {
        // _rebootStartTime is cleared before the delay, so the grace period applies once per
        // StartReboot even though IsRebooting stays true afterwards.
        if (IsRebooting && _rebootStartTime != null)
        {
            _rebootStartTime = null;
            // If this delay is cancelled it throws OperationCanceledException, and the exception
            // leaves MonitorLoopAsync through the finally block.
            await Task.Delay(RebootGracePeriod, ct).ConfigureAwait(false);
        }
    }

    private async Task<bool> RunOnlineHeartbeatModeAsync(CancellationToken ct)
    {
        if (!await VerifyConnectivityAsync())
        {
            SwitchToDetection();
            return false;
        }

        // A mismatch ends the loop, because IsDetectionExpired is set and only a manual restart
        // clears it.
        if (await CheckAndHandleSubnetMismatchAsync(ct)) return true;

        // This is checked again because the mismatch check can call SwitchToDetection, which
        // clears IsOnline.
        if (IsOnline)
        {
            await SafeResolveProtocolAndAuthAsync(ct).ConfigureAwait(false);
            await Task.Delay(_onlineInterval, ct).ConfigureAwait(false);
        }

        return false;
    }

    internal async Task<bool> VerifyConnectivityAsync()
    {
        // The result is a one-second ping. A single lost reply drops the monitor back to detection
        // mode.
        bool isOnline = await NetworkUtils.CheckForConnectionWithPingAsync(IpAddress, 1000).ConfigureAwait(false);
        IsOnline = isOnline;
        return isOnline;
    }

    private async Task<bool> CheckAndHandleSubnetMismatchAsync(CancellationToken ct)
    {
        if (!IPAddress.TryParse(IpAddress, out var switchIp)) return false;

        var (localIp, mask, usesFallback) = GetNetworkContextForOnlineCheck(switchIp);
        // If the dedicated NIC exists but is down or has no IPv4, usesFallback is false, so the
        // monitor returns to detection. If the NIC is absent and the route lookup failed, it stays
        // online.
        if (localIp == null || mask == null)
        {
            if (!usesFallback) SwitchToDetection();
            return false;
        }

        // The mismatch check runs only when the dedicated NIC is not found. When that NIC is
        // Ready, an online switch is never flagged as a mismatch here.
        if (!IsOnline || !usesFallback) return false;

        if (NetworkUtils.AreOnSameSubnet(localIp, switchIp, mask)) return false;

        // Slow poll: re-confirm once before flagging as mismatch — single ICMP timeouts are
        // common on flaky cable-glitch switches and would otherwise fire false positives.
        await Task.Delay(500, ct).ConfigureAwait(false);
        if (!await NetworkUtils.CheckForConnectionWithPingAsync(IpAddress, 1000)
                              .ConfigureAwait(false))
        {
            SwitchToDetection();
            return false;
        }

        await HandleSubnetMismatchAsync(localIp, mask, switchIp, ct);
        return true;
    }

    private static (IPAddress? localIp, IPAddress? mask, bool usesFallback) GetNetworkContextForOnlineCheck(IPAddress switchIp)
    {
        var nicStatus = NetworkUtils.ProbeInternalNic(
            "Internal Switch Uplink", out var localIp, out var mask);
        // NotFound means the NIC named "Internal Switch Uplink" does not exist. Only then does the
        // mask come from whichever local address the OS routes to the switch.
        bool usesFallback = nicStatus == NetworkUtils.InternalNicStatus.NotFound;
        if (nicStatus == NetworkUtils.InternalNicStatus.Ready)
            return (localIp, mask, usesFallback);

        if (nicStatus == NetworkUtils.InternalNicStatus.Down ||
            nicStatus == NetworkUtils.InternalNicStatus.NoIPv4)
            return (null, null, false);

        if (NetworkUtils.TryGetRouteLocalAddress(switchIp, out var routeLocalIp) &&
            NetworkUtils.TryGetSubnetMask(routeLocalIp, out var routeMask))
        {
            return (routeLocalIp, routeMask, usesFallback);
        }

        return (null, null, usesFallback);
    }

    private async Task HandleSubnetMismatchAsync(IPAddress? localIp, IPAddress? mask, IPAddress switchIp, CancellationToken ct)
    {
        SetSubnetMismatch(localIp, mask, switchIp);
        // Setting IsOnline to false and IsDetectionExpired to true makes the UI show the failure
        // banner rather than the online state.
        IsOnline = false;
        IsDetectionExpired = true;
        await ShowSubnetPromptAsync(localIp?.ToString(), mask?.ToString(), switchIp.ToString(), ct);
    }

    private async Task<bool> RunOfflineDetectionModeAsync(CancellationToken ct)
    {
        var candidates = await _detection.DiscoverCandidatesAsync(IpAddress, ct).ConfigureAwait(false);
        // The counter goes up even when nothing is found or the attempt fails. With the 15-second
        // default that is about 31 cycles of at least 15 seconds before expiry.
        _detectionAttempts++;

        if (ShouldExitDueToMaxAttempts()) return true;

        if (candidates.Length == 0)
        {
            await Task.Delay(_offlineInterval, ct).ConfigureAwait(false);
            return false;
        }

        if (candidates.Length == 1)
        {
            return await HandleSingleCandidateAsync(candidates[0], ct);
        }

        return await HandleMultipleCandidatesAsync(candidates, ct);
    }

    internal bool ShouldExitDueToMaxAttempts()
    {
        // The check uses <= and the counter is incremented first, so the 31st attempt is the one
        // that expires. For example, with MaxDetectionAttempts = 30, attempt 31 makes 31 > 30.
        if (_detectionAttempts <= MaxDetectionAttempts) return false;

        RecordDetectionTimeoutTelemetry();
        Log.Info("Max detection attempts reached.");
        IsDetectionExpired = true;
        return true;
    }

    private async Task<bool> HandleSingleCandidateAsync(string candidateIp, CancellationToken ct)
    {
        var validation = await TrySubnetGateAndEnterOnlineAsync(candidateIp, ct);
        // The telemetry always reports NvrModel.SupportMacFiltering for the single-candidate path.
        // The multi-candidate path always reports false.
        RecordCandidateConfirmationTelemetry(candidateIp, validation == CandidateValidationResult.Online, 1, NvrModel.SupportMacFiltering);

        if (validation != CandidateValidationResult.Online)
            return await HandleCandidateValidationFailureAsync(candidateIp, validation, ct);

        Log.Debug("One switch available on the network - autoselect. " + candidateIp);
        return false;
    }

    private async Task<bool> HandleCandidateValidationFailureAsync(
        string candidateIp, CandidateValidationResult validation, CancellationToken ct)
    {
        // Terminal means a confirmed wrong subnet. The loop stops so the mismatch prompt is not
        // shown again every cycle.
        if (validation == CandidateValidationResult.Terminal)
        {
            Log.Warn($"Candidate failed subnet/online gate conclusively. CandidateIp={candidateIp}.");
            return true;
        }

        Log.Debug(
            $"Candidate not validated yet; staying in detection mode and retrying in {_offlineInterval}. " +
            $"CandidateIp={candidateIp}, RetainedIp={IpAddress}.");
        await Task.Delay(_offlineInterval, ct).ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleMultipleCandidatesAsync(string[] candidates, CancellationToken ct)
    {
        Log.Debug($"Multiple candidates found ({candidates.Length}); prompting user.");

        // User already told us "Continue searching" within the cooldown window — wait quietly
        // for the next cycle instead of re-prompting and re-expanding the window.
        if (IsSuppressedByContinueSearch())
        {
            await Task.Delay(_offlineInterval, ct).ConfigureAwait(false);
            return false;
        }

        try
        {
            // If the prompt is cancelled, the OperationCanceledException is caught below and ends
            // the loop, just as a cancelled token would.
            var selection = await PromptSelectOrContinueAsync(candidates, ct);
            return await ProcessUserSelectionAsync(selection, candidates.Length, ct);
        }
        catch (OperationCanceledException)
        {
            return true;
        }
    }

    private async Task<bool> ProcessUserSelectionAsync(
        SwitchSelectionResult selection, int candidateCount, CancellationToken ct)
    {
        switch (selection.Outcome)
        {
            case SwitchSelectionOutcome.Selected:
                return await HandleSelectedCandidateAsync(selection.SelectedIp!, candidateCount, ct);

            case SwitchSelectionOutcome.ContinueSearching:
                // The cooldown starts when the user answers, not when the prompt opened, so later
                // multi-candidate cycles stay quiet for the next 20 seconds by default.
                SuppressPromptsFor(_continueSearchCooldown);
                // Stay in detection mode without showing the failed banner.
                await Task.Delay(_offlineInterval, ct).ConfigureAwait(false);
                return false;

            case SwitchSelectionOutcome.Cancelled:
            default:
                // The setter already raises the event when the value changes. The explicit call
                // also notifies the UI when the flag was already true.
                IsDetectionExpired = true;
                OnSwitchStateChanged();
                return true;
        }
    }

    private async Task<bool> HandleSelectedCandidateAsync(
        string selectedIp, int candidateCount, CancellationToken ct)
    {
        // An empty selection is taken as "keep current switch" and falls back to the current
        // IpAddress. The telemetry below still records the raw selection.
        var candidateIp = string.IsNullOrEmpty(selectedIp) ? IpAddress! : selectedIp;
        CandidateValidationResult validation = await TrySubnetGateAndEnterOnlineAsync(candidateIp, ct);
        RecordCandidateConfirmationTelemetry(selectedIp, validation == CandidateValidationResult.Online, candidateCount, usedMacFiltering: false);
        // Short-circuits: a successful validation returns false, so the loop keeps running in
        // heartbeat mode without calling the failure handler.
        return validation != CandidateValidationResult.Online
            && await HandleCandidateValidationFailureAsync(candidateIp, validation, ct);
    }

    internal void RecordCandidateConfirmationTelemetry(string candidateIp, bool isCorrectSubnet, int candidateCount, bool usedMacFiltering)
    {
        var record = _telemetry.CreateTelemetryRecord(
            TelemetryCategory.SwitchMonitor,
            "SwitchIpConfirmed",
            new TelemetryProperties
            {
                { TelemetryProperty.CandidateIp, candidateIp },
                { TelemetryProperty.IsCorrectSubnet, isCorrectSubnet.ToString() },
                { TelemetryProperty.CandidateCount, candidateCount.ToString() },
                { TelemetryProperty.UsedMacFiltering, usedMacFiltering.ToString() }
            });
        _telemetry.SetTelemetryRecord(record, limitBypass: false);
    }

    internal void RecordDetectionTimeoutTelemetry()
    {
        var record = _telemetry.CreateTelemetryRecord(
            TelemetryCategory.SwitchMonitor,
            "DetectionTimeout",
            new TelemetryProperties {
                { TelemetryProperty.SwitchDetectionTimeout, "Max SwitchDetection attempts" }
            });
        _telemetry.SetTelemetryRecord(record, limitBypass: false);
    }

    internal void NotifyStateChangeIfNeeded((bool IsOnline, bool IsRebooting, bool IsAuthenticated, string? Protocol, bool IsSubnetMismatch) previousState)
    {
        if (HasStateChanged(previousState))
        {
            OnSwitchStateChanged();
        }
    }

    private async Task SafeResolveProtocolAndAuthAsync(CancellationToken ct)
    {
        try
        {
            await ResolveProtocolAndAuthAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
        catch (Exception ex)
        {
            Log.Error("Protocol/auth error: " + ex.Message);
            IsAuthenticated = false;
        }
    }

    internal async Task ResolveProtocolAndAuthAsync(CancellationToken ct)
    {
        // If protocol already determined (suppose user enter it manually by change setting), just use it
        // Otherwise detect protocol for the first time
        if (string.IsNullOrEmpty(Protocol))
        {
            Protocol = await _protocolResolver.GetApiProtocolAsync(IpAddress, ct);
        }
        else
        {
            Protocol = await _protocolResolver.ValidateAndDetermineProtocolAsync(IpAddress, ct);
        }

        IsAuthenticated = await _authChecker.CheckAuthenticationAsync(IpAddress, Protocol, ct);
        // This is raised on every successful heartbeat, whether or not the value changed.
        // Subscribers should expect repeated notifications.
        AuthenticationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    internal (bool IsOnline, bool IsRebooting, bool IsAuthenticated, string? Protocol, bool IsSubnetMismatch) SnapshotState()
    {
        return (IsOnline, IsRebooting, IsAuthenticated, Protocol, IsSubnetMismatch);
    }

    internal static bool HasStateChanged(
        (bool IsOnline, bool IsRebooting, bool IsAuthenticated, string? Protocol, bool IsSubnetMismatch) prev,
        bool online, bool rebooting, bool auth, string? proto, bool subnet)
    {
        return prev.IsOnline != online ||
               prev.IsRebooting != rebooting ||
               prev.IsAuthenticated != auth ||
               prev.Protocol != proto ||
               prev.IsSubnetMismatch != subnet;
    }

    internal bool HasStateChanged((bool IsOnline, bool IsRebooting, bool IsAuthenticated, string? Protocol, bool IsSubnetMismatch) prev)
    {
        return HasStateChanged(prev, IsOnline, IsRebooting, IsAuthenticated, Protocol, IsSubnetMismatch);
    }

    internal void SwitchToHeartbeat()
    {
        IsDetectionExpired = false;
    }

    internal void SwitchToDetection()
    {
        if (IsOnline) IsOnline = false;
        if (IsAuthenticated) IsAuthenticated = false;
        // The attempt budget is reset whenever the switch drops offline, so each outage gets its
        // own full set of detection attempts.
        _detectionAttempts = 0;
    }

    /// <summary>
    /// Clears the rebooting flag without changing other states. Used after successful reboot
    /// to immediately show the heartbeat/online state.
    /// </summary>
    internal void ClearRebootFlag()
    {
        if (!IsRebooting) return;
        IsRebooting = false;
    }

    // Safe-firing wrapper
    internal void OnSwitchStateChanged()
        => SwitchStateChanged?.Invoke(this, EventArgs.Empty);

    internal void OnSwitchLoggedOut()
        => SwitchStateChanged?.Invoke(this, new SwitchLoggedOutEventArgs());

//#############################################################################################
// Subnet mismatch — switch reachable on a different broadcast subnet than the PC
//#############################################################################################

    internal void SetSubnetMismatch(IPAddress? localIp, IPAddress? mask, IPAddress switchIp)
    {
        IsSubnetMismatch = true;
        LocalIpOnRoute   = localIp?.ToString()  ?? "(unknown)";
        LocalSubnetMaskOnRoute      = mask?.ToString()     ?? "(unknown)";

        Log.Warn($"Subnet mismatch: local {LocalIpOnRoute}/{LocalSubnetMaskOnRoute} vs switch {switchIp}");
    }

    internal void ClearSubnetMismatch()
    {
        if (!IsSubnetMismatch) return;
        // The prompt guard is re-armed only when a mismatch was actually set. If no mismatch is
        // present, an already-shown flag stays as it is.
        _subnetPromptShownThisCycle = false;
        IsSubnetMismatch = false;
        LocalIpOnRoute   = null;
        LocalSubnetMaskOnRoute      = null;
    }

    internal async Task ShowSubnetPromptAsync(string? localIp, string? mask, string switchIp, CancellationToken ct)
    {
        // The prompt is shown at most once until ClearSubnetMismatch re-arms it, even if several
        // code paths detect the same mismatch.
        if (_subnetPromptShownThisCycle) return;
        _subnetPromptShownThisCycle = true;
        try
        {
            await _subnetPrompt.ShowAsync(localIp, mask, switchIp, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Error("Subnet mismatch prompt failed: " + ex.Message);
        }
    }

    internal async Task<CandidateValidationResult> TrySubnetGateAndEnterOnlineAsync(
        string ip, CancellationToken ct)
    {
        if (!IPAddress.TryParse(ip, out var candidateIp))
            return CandidateValidationResult.Retry;
        var (localIp, mask, source) = NetworkUtils.ResolveSubnetContext(
            "Internal Switch Uplink", candidateIp);

        if (localIp == null || mask == null)
        {
            Log.Debug($"Candidate recovery gate deferred because local network context is incomplete. CandidateIp={candidateIp}.");
            return CandidateValidationResult.Retry;
        }

        if (!NetworkUtils.AreOnSameSubnet(localIp, candidateIp, mask))
        {
            var record = _telemetry.CreateTelemetryRecord(
                TelemetryCategory.SwitchMonitor,
                "WrongSubnetDetected",
                new TelemetryProperties
                {
                    { TelemetryProperty.SwitchIp, candidateIp.ToString() },
                    { TelemetryProperty.LocalIp, localIp.ToString() },
                    { TelemetryProperty.SubnetMask, mask.ToString() },
                    { TelemetryProperty.FallbackBehavior, source.ToString() },
                });
            _telemetry.SetTelemetryRecord(record, limitBypass: false);

            SetSubnetMismatch(localIp, mask, candidateIp);
            IsOnline = false;
            IsAuthenticated = false;
            IsDetectionExpired = true;
            await ShowSubnetPromptAsync(localIp.ToString(), mask.ToString(), candidateIp.ToString(), ct);
            return CandidateValidationResult.Terminal;
        }

        // The address is written before the protocol and auth checks, so it is saved to the
        // registry even if those checks fail.
        if (IpAddress != ip) IpAddress = ip;
        await SafeResolveProtocolAndAuthAsync(ct);
        // Every successful validation ends the reboot state, so the UI leaves "Rebooting" as soon
        // as the switch answers on the expected subnet.
        ClearRebootFlag();
        ClearSubnetMismatch();
        IsOnline = true;
        // The counter is reset so a later drop to detection starts from zero again.
        _detectionAttempts = 0;
        SwitchToHeartbeat();
        OnSwitchStateChanged();
        Log.Debug("Candidate validated and switch is online. Ip=" + ip + ".");
        return CandidateValidationResult.Online;
    }

//#############################################################################################
// Continue-search cooldown — suppresses repeat prompts after the user defers
//#############################################################################################

    internal bool IsSuppressedByContinueSearch()
        => DateTime.UtcNow < _continueSearchSuppressUntil;

    internal void SuppressPromptsFor(TimeSpan duration)
        => _continueSearchSuppressUntil = DateTime.UtcNow + duration;

//#############################################################################################
// User prompt — multiple switches discovered, ask the user which one to use
//#############################################################################################

    private async Task<SwitchSelectionResult> PromptSelectOrContinueAsync(string[] candidates, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Pass the currently-selected switch so the dialog can label it as "currently
        // selected" / "keep current switch". Menu order is detector order, not switch
        // identity, so index 0 must NOT be treated as the current switch.
        var currentIp = IpAddress;
        // Distinct removes duplicate addresses reported by the detector, so the dialog never lists
        // the same switch twice.
        return await _prompt.SelectSwitchIpAsync(candidates.Distinct().ToArray(), currentIp, ct);
    }

//#############################################################################################
// IP address and registry handling
//#############################################################################################

    /// <summary>
    /// Loads the last known switch IP from the registry.
    /// </summary>
    /// <returns>The IP address if present and valid; otherwise the default IP.</returns>
    private static string LoadLastKnownIp()
    {
        try
        {
            var ip = RegistryUtils.GetCurrentUserString("SwitchIp");
            // Empty or unparseable registry values fall back to the model default. Any registry
            // exception does the same, so this method never throws.
            if (!string.IsNullOrEmpty(ip) && IPAddress.TryParse(ip, out _))
                return ip;

            return NvrModel.DefaultSwitchIp;
        }
        catch
        {
            return NvrModel.DefaultSwitchIp;
        }
    }

    /// <summary>
    /// Saves the given IP to the registry if it is a valid IP address.
    /// </summary>
    private static void SaveSwitchIpToRegistry(string? ip)
    {
        try
        {
            // IPAddress.TryParse returns false for null, so a cleared address is logged as invalid
            // and the stored value stays unchanged.
            if (!IPAddress.TryParse(ip, out _))
            {
                Log.Error("The provided IP address is invalid and will not be stored in registry or appdata.");
                return;
            }

            RegistryUtils.SetCurrentUserString("SwitchIp", ip);
        }
        catch (Exception ex)
        {
            Log.Error("Error saving IP to registry: " + ex.Message);
        }
    }
}
