using ZalroRia.Utils;

namespace ZalroRia.Telemetry;

public class TelemetryPermissionService : ITelemetryPermissionService
{
    private readonly TelemetryConfiguration _configuration;

    public TelemetryPermissionService(TelemetryConfiguration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    /// <summary>
    /// Checks if telemetry data sending is allowed in the configuration.
    /// </summary>
    /// <returns>True if telemetry data sending is allowed, false otherwise.</returns>
    public bool IsTelemetryAllowed()
    {
        return _configuration.MaySendTelemetryData;
    }

    public void SetTelemetryAllowed(bool isTelemetryAllowed)
    {
        try
        {
            // The registry is written first, and the in-memory flag is updated only if that write
            // succeeds. A failure is logged and then rethrown, so the two never disagree.
            RegistryUtils.WriteCurrentUserDwordOrThrow("OptInTelemetry", isTelemetryAllowed);
        }
        catch (Exception ex)
        {
            Log.Error($"Error during SetTelemetryAllowed: {ex.Message}");
            throw;
        }
        
        _configuration.MaySendTelemetryData = isTelemetryAllowed;
    }
}
