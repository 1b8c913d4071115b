using System.Threading.Tasks;

namespace ZalroRia.Utils.UpdateServices;

public interface IMsiInstallService
{
    /// <summary>
    /// msiexec exit code for a successful install that requires a reboot to finish.
    /// Other non-zero exit codes (e.g. 1603 fatal error) are real failures. See:
    /// https://learn.microsoft.com/en-us/windows/win32/msi/error-codes
    /// </summary>
    public const int MsiExitSuccessRebootRequired = 3010;

    /// <summary>
    /// Asynchronously installs an MSI package at the specified installer path with an option to require elevation.
    /// </summary>
    /// <returns>Tuple of success and the msiexec process exit code.</returns>
    Task<(bool Success, int ExitCode)> InstallAsync(string installerPath, string? customArgs = null, bool requiresElevation = true, bool silent = true, Func<Task>? preInstall = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronously performs an administrative extraction of an MSI package at the specified installer path to the specified target directory.
    /// </summary>
    /// <returns>Tuple of success and the msiexec process exit code.</returns>
    Task<(bool Success, int ExitCode)> ExtractAdministrativeAsync(string installerPath, string targetDirectory, CancellationToken cancellationToken = default);
}
