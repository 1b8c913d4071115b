/*
 * Sends queued telemetry on a schedule. StartProcessing checks permission, makes a fresh
 * cancellation source, hooks up user-interaction tracking and internet monitoring, and starts a
 * timer that fires once a day. Each tick moves buffered records into the queue. If the internet is
 * available, it then runs ProcessQueueAsync, which sends batches of 500 with a pause between them
 * until nothing is pending, the internet or permission is lost, or the token is canceled. The
 * pause length follows the queue size. StopProcessingAsync unhooks everything and stops the timer.
 * It then either drops all pending data when telemetry is disallowed, or cancels, force-processes
 * buffered records, flushes, and waits for the running pass.
 */
using System.Collections.Concurrent;
using System.Timers;
using ZalroRia.Utils;
using Timer = System.Timers.Timer;

namespace ZalroRia.Telemetry;

public class TelemetryProcessing : ITelemetryProcessing
{
    public Task ProcessingTask { get; set; } = Task.CompletedTask;

    private readonly ITelemetryPermissionService _permissionService;
    private readonly ITelemetryRecordManager _recordManager;
    private readonly IUserInteractionHandler _userInteractionHandler;
    private readonly ITelemetryTransmissionService _transmissionService;
    private CancellationTokenSource _cts = new CancellationTokenSource();
    /// <summary>
    /// Static, so every instance shares it. It starts at 30 s, and a Normal reading never replaces
    /// it because the traffic level also starts at Normal; only a move to High or Low switches it
    /// to 5 s or 20 s.
    /// </summary>
    private static TimeSpan _inBetweenInterval = TimeSpan.FromSeconds(30);
    private Timer? _periodicTimer;
    /// <summary>
    /// The first tick comes a full day after Start; nothing is sent at start itself.
    /// </summary>
    private readonly TimeSpan _periodicTimerDuration = TimeSpan.FromDays(1);

    private TrafficLevel _currentTrafficLevel = TrafficLevel.Normal; // Default traffic level

    /// <summary>
    /// ProcessingTask holds the Task.CompletedTask reference initially and after a stop, and that
    /// reference counts as idle; any other unfinished task, or the queueing flag, counts as
    /// running.
    /// </summary>
    private bool IsRunning
        => _isProcessQueueing || ProcessingTask != Task.CompletedTask && !ProcessingTask.IsCompleted;

    private bool _isProcessQueueing;
    private const int BatchSize = 500;
    /// <summary>
    /// With these thresholds, a queue of 1000 or more is High, 300 or less is Low, and 301 to 999
    /// is Normal.
    /// </summary>
    private const int HighTrafficThreshold = 1000; // Queue size threshold for high traffic
    private const int LowTrafficThreshold = 300; // Queue size threshold for low traffic


    public TelemetryProcessing(ITelemetryPermissionService permissionService,
        ITelemetryRecordManager recordManager,
        ITelemetryTransmissionService transmissionService,
        IUserInteractionHandler userInteractionHandler)
    {
        _permissionService = permissionService ?? throw new ArgumentNullException(nameof(permissionService));
        _recordManager = recordManager ?? throw new ArgumentNullException(nameof(recordManager));
        _transmissionService = transmissionService ?? throw new ArgumentNullException(nameof(transmissionService));
        _userInteractionHandler = userInteractionHandler ?? throw new ArgumentNullException(nameof(userInteractionHandler));
    }

    public void StartProcessing()
    {
        // A second start while a pass is active is ignored.
        if (IsRunning)
            return;

        if (!_permissionService.IsTelemetryAllowed())
        {
            Log.Info("Telemetry disabled.");
            return;
        }

        // After StopProcessingAsync, _cts is null, hence the null-conditional calls; either way
        // the new source gives an uncanceled token.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();

        Log.Info("Telemetry service started");
        
        _userInteractionHandler.AttachHandleUserInteraction();
        _userInteractionHandler.StartMonitoringInternetAvailability();
        // A new Timer and Elapsed handler are made on every start, so _periodicTimer is non-null
        // by the next line.
        InitializePeriodicTimer();

        _periodicTimer.Start();
        Log.Debug("Periodic Timer started");
    }


    private void InitializePeriodicTimer()
    {
        // Create periodic timer
        _periodicTimer = new Timer(_periodicTimerDuration.TotalMilliseconds);
        // The lambda is async void, so an escaping exception would be raised on a thread-pool
        // thread; the catch logs it instead.
        _periodicTimer.Elapsed += async (_, _) =>
        {
            try
            {
                // Skips the tick once a stop has canceled or nulled the source.
                if (_cts != null && !_cts.Token.IsCancellationRequested)
                {
                    await TimerElapsedAsync();
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"[Timer] Exception in periodic task: {ex}");
            }
        };
    }


    public async Task StopProcessingAsync()
    {
        // Handlers and timer are shut down first so no new tick begins during shutdown.
        _userInteractionHandler.DetachHandleUserInteraction();
        _userInteractionHandler.StopMonitoringInternetAvailability();

        _periodicTimer?.Stop();
        _periodicTimer?.Dispose();

        // When telemetry is disallowed, pending data is discarded instead of sent, and the method
        // returns before the cancel and flush steps.
        if (!_permissionService.IsTelemetryAllowed())
        {
            Log.Info("Telemetry disabled.");
            // Clear any pending queues so nothing is sent when disabled
            ClearAllTelemetryData();
            return;
        }

        try
        {
            // Cancelling first makes ProcessQueueAsync leave its loop at its next token check or
            // delay; this same canceled token is then passed on.
            _cts?.Cancel();

            Log.Debug("Processing buffered records before shutting down...");
            await _recordManager.ProcessBufferedRecordsAsync(_cts.Token, force: true);

            Log.Debug("Flushing telemetry before shutting down...");
            // CancellationToken.None keeps the flush from being cut short by the cancel just made.
            await _transmissionService.FlushTelemetryBeforeClosingAsync(CancellationToken.None);

            if (ProcessingTask != null && !ProcessingTask.IsCompleted)
            {
                Log.Debug("Waiting for ongoing telemetry processing to complete...");
                try
                {
                    // An OperationCanceledException from the pass is logged as a warning and does
                    // not abort the stop.
                    await ProcessingTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    Log.Warn("Telemetry processing task was canceled.");
                }

                Log.Debug("Ongoing telemetry processing completed.");
            }

            // Resetting ProcessingTask to Task.CompletedTask means a later StartProcessing reads it
            // as not running, since IsRunning compares it to Task.CompletedTask.
            ProcessingTask = Task.CompletedTask;
        }
        catch (Exception ex)
        {
            Log.Warn($"Exception during StopProcessing: {ex.Message}");
        }
        finally
        {
            // Nulling the source lets a later StartProcessing build a fresh one and makes pending
            // timer ticks skip.
            _cts?.Dispose();
            _cts = null;
        }

        Log.Info("Telemetry service stopped");
    }
    
    private void ClearAllTelemetryData()
    {
        if (_recordManager == null)
            return;

        // The counts are read before draining so the log reports how many items were dropped.
        int queueCount = _recordManager.TelemetryQueue?.Count ?? 0;
        int bufferCount = _recordManager.BufferedQueue?.Count ?? 0;

        while (_recordManager.TelemetryQueue?.TryDequeue(out _) == true)
        {
            // dequeued
        }

        while (_recordManager.BufferedQueue?.TryDequeue(out _) == true)
        {
            // dequeued
        }

        _recordManager.TelemetryRecord?.Clear();

        Log.Debug($"Cleared telemetry: {queueCount} queued, {bufferCount} buffered.");
    }


    private async Task TimerElapsedAsync()
    {
        // Skips this tick if the previous pass is still sending.
        if (IsRunning)
            return;

        Log.Debug("Timer Elapsed. Processing started... ");

        try
        {
            // Process buffered records into the telemetry queue
            await _recordManager.ProcessBufferedRecordsAsync(_cts.Token, false);
            
            if (_userInteractionHandler.IsInternetAvailable)
            {
                // Assigned before awaiting so IsRunning and StopProcessingAsync can see the pass
                // in flight.
                ProcessingTask = ProcessQueueAsync();
                await ProcessingTask;
            }
            else
            {
                Log.Debug("Internet unavailable.");
            }
        }
        catch (Exception ex)
        {
            Log.Error($"Error during timer elapsed processing: {ex.Message}");
        }
    }

    public async Task ProcessQueueAsync()
    {
        // ProcessQueueAsync is public as well as timer-driven, so this flag stops a second
        // concurrent pass.
        if (_isProcessQueueing)
            return;

        _isProcessQueueing = true;

        try
        {
            while (!_cts.Token.IsCancellationRequested)
            {
                if (!_userInteractionHandler.IsInternetAvailable)
                {
                    Log.Debug("Internet unavailable.");
                    return;
                }

                if (!_permissionService.IsTelemetryAllowed())
                {
                    Log.Info("Telemetry disabled.");
                    return;
                }

                // Ends normally once the record manager reports nothing pending.
                if (!_recordManager.HasPendingTelemetry)
                    break;

                await _recordManager.ProcessBufferedRecordsAsync(_cts.Token, true);
                // The pause is set from the queue size before this batch is sent.
                AdjustIntervalBasedOnTraffic();
                await _transmissionService.SendBatchAsync(BatchSize,false,_cts.Token);

                // Non-blocking, cancellable delay between batches
                for (var i = 0; i < _inBetweenInterval.TotalMilliseconds / 100d; i++)
                {
                    // The pause is split into 100 ms steps, for example 100 steps for a 10 s
                    // interval, so a cancel is noticed within about 100 ms.
                    if (_cts.Token.IsCancellationRequested)
                        return;

                    // If the token is canceled during the delay, it throws
                    // OperationCanceledException, which the catch below logs.
                    await Task.Delay(100, _cts.Token);
                }
                
            }
        }
        catch (OperationCanceledException)
        {
            Log.Warn("Telemetry processing queue was canceled.");
        }
        finally
        {
            // Always cleared so that later ticks and IsRunning see the pass as finished.
            _isProcessQueueing = false;
        }
    }

    private void AdjustIntervalBasedOnTraffic()
    {
        var newTrafficLevel = DetermineCurrentTrafficLevel();

        // An unchanged level keeps the current interval, including the initial 30 s.
        if (newTrafficLevel == _currentTrafficLevel)
            return; // No change, no need to update

        _currentTrafficLevel = newTrafficLevel;

        _inBetweenInterval = _currentTrafficLevel switch
        {
            TrafficLevel.High => TimeSpan.FromSeconds(5), // Rapid retry
            TrafficLevel.Low => TimeSpan.FromSeconds(20), // Slow retry
            _ => TimeSpan.FromSeconds(10) // Normal case
        };

        Log.Trace(
            $"Traffic level changed to {_currentTrafficLevel}. Interval adjusted to {_inBetweenInterval.TotalSeconds} seconds.");
    }


    private TrafficLevel DetermineCurrentTrafficLevel()
    {
        var queueSize = _recordManager.TelemetryQueue.Count;

        Log.Trace($"Telemetry Queue Size: {queueSize}.");

        // For example, 1200 queued gives High (5 s), 650 gives Normal (10 s), and 300 gives Low
        // (20 s).
        return queueSize switch
        {
            >= HighTrafficThreshold => TrafficLevel.High,
            <= LowTrafficThreshold => TrafficLevel.Low,
            _ => TrafficLevel.Normal
        };
    }
}
