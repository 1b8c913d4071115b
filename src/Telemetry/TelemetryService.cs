/*
 * Exposes one telemetry entry point by forwarding each call to a collaborator: record creation and
 * queueing go to the record manager, sending, flushing and exit telemetry go to the transmission
 * service, start and stop go to the processing service, and permission checks go to the permission
 * service. Enabling or disabling telemetry also starts or stops queue processing.
 */
using ZalroRia.Utils;

namespace ZalroRia.Telemetry;

public class TelemetryService : ITelemetryService
{
    private readonly ITelemetryPermissionService _permissionService;
    private readonly ITelemetryProcessing _processing;
    private readonly ITelemetryTransmissionService _transmissionService;
    private readonly ITelemetryRecordManager _recordManager;

    public TelemetryService(
        ITelemetryPermissionService permissionService,
        ITelemetryRecordManager recordManager,
        ITelemetryProcessing processing,
        ITelemetryTransmissionService transmissionService)
    {
        // Each dependency is checked here, so a missing one fails at construction rather than on
        // first use.
        _permissionService = permissionService ?? throw new ArgumentNullException(nameof(permissionService));
        _recordManager = recordManager ?? throw new ArgumentNullException(nameof(recordManager));
        _processing = processing ?? throw new ArgumentNullException(nameof(processing));
        _transmissionService = transmissionService ?? throw new ArgumentNullException(nameof(transmissionService));
    }

    public void Start() => _processing.StartProcessing();

    public async Task StopAsync() => await _processing.StopProcessingAsync();

    public TelemetryRecord CreateTelemetryRecord(TelemetryCategory category, string label, TelemetryProperties? properties = null, Exception? exception = null)
    {
        return _recordManager.CreateTelemetryRecord(category, label, properties, exception);
    }

    public void SetCatchExceptionTelemetry(
        ZalroRia.Telemetry.TelemetryCategory category,
        string telemetryConstant,
        Exception ex,
        string? errorMessage = null,
        bool includeStackTrace = false,
        bool limitBypass = false)
    {
        _recordManager.SetCatchExceptionTelemetry(category, telemetryConstant, ex, errorMessage, includeStackTrace, limitBypass);
    }

    public void SetTelemetryRecord(TelemetryRecord record, bool limitBypass)
    {
        _recordManager.SetTelemetryRecord(record, limitBypass);
    }
    public void SendEventOrException(TelemetryRecord record, bool flush = false, bool limitBypass = false)
    {
        _transmissionService.SendEventOrException(record, flush, limitBypass);
    }

    public async System.Threading.Tasks.Task FlushAsync() => await _transmissionService.FlushAsync();

    public async System.Threading.Tasks.Task SendExitTelemetryAsync(string? closedWindowName)
    {
        await _transmissionService.SendExitTelemetryAsync(closedWindowName);
    }

    public bool IsTelemetryAllowed() => _permissionService.IsTelemetryAllowed();

    public async Task SetTelemetryAllowedAsync(bool isTelemetryAllowed)
    {
        // The new permission is stored before processing starts or stops, so permission checks
        // made during that work already see the new value.
        _permissionService.SetTelemetryAllowed(isTelemetryAllowed);
        try
        {
            if (isTelemetryAllowed)
            {
                Start();
                // The task from ProcessQueueAsync is kept on the processing object rather than
                // awaited, so this method returns while the queue is still being worked.
                _processing.ProcessingTask = _processing.ProcessQueueAsync();
            }
            else
            {
                await StopAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from starting or stopping are logged and not rethrown, and the permission
            // set above stays in effect.
            Log.Error("Error during SetTelemetryAllowedAsync: " + ex.Message);
        }
    }
}
