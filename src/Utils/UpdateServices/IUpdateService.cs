namespace ZalroRia.Utils.UpdateServices;

public enum UpdateCheckResult
{
    /// <summary>
    /// Failed and Offline are separate so callers can word the message for no network apart from
    /// other errors.
    /// </summary>
    Failed,
    Offline,
    UpToDate,
    Available
}

public interface IUpdateService
{
    /// <summary>
    /// Checks whether an update is available (backward-compatible boolean API).
    /// </summary>
    Task<bool> IsUpdateAvailableAsync();

    /// <summary>
    /// Checks update state and returns whether it is up-to-date, available, failed, or offline.
    /// </summary>
    Task<UpdateCheckResult> CheckForUpdatesAsync();

    /// <summary>
    /// Call this only after a check that returned Available, since it returns whatever the last
    /// check stored.
    /// </summary>
    DataModels.VersionInfo GetLatestVersion();

    Task PrepareForInstallAsync();
}
