/*
 * Runs msiexec.exe as a child process, either to install a package or to perform an administrative
 * install into a folder. Each run writes a verbose log to the temp directory, named after the
 * installer and the local start time. Both methods return (false, -1) when input is rejected or
 * the process fails to start, and otherwise return the exit code. Cancellation kills the process
 * tree and is rethrown as OperationCanceledException.
 */
using System.ComponentModel;
using System.IO;
using System.Diagnostics;

namespace ZalroRia.Utils.UpdateServices;

public class MsiInstallService : IMsiInstallService
{
    private const int MsiExitSuccess = 0;
    private const int MsiExitUserCanceled = 1602;
    private const int Win32ErrorCanceled = 1223;

    public async Task<(bool Success, int ExitCode)> InstallAsync(string installerPath,
        string? customArgs = null,
        bool requiresElevation = true,
        bool silent = true,
        Func<Task>? preInstall = null,
        CancellationToken cancellationToken = default)
    {
        // A missing installer returns here before preInstall runs, so that hook executes only when
        // an install will actually be attempted.
        if (!File.Exists(installerPath))
            return (false, -1);

        if (preInstall != null)
            await preInstall();

        string logFileName = $"Install_{Path.GetFileNameWithoutExtension(installerPath)}_{DateTime.Now:yyyyMMdd_HHmmss}.log";
        string logPath = Path.Combine(Path.GetTempPath(), logFileName);

        // /qn runs with no UI and /qb- shows basic progress. customArgs is appended as-is after
        // the log switch, so callers must quote their own values.
        string argsMsi = silent ? "/qn" : "/qb-";
        string fullArguments = $"/i \"{installerPath}\" {argsMsi} /L*V \"{logPath}\"";
        if (!string.IsNullOrEmpty(customArgs))
            fullArguments += " " + customArgs;

        // UseShellExecute must stay true, because the runas verb that raises the elevation prompt
        // applies only through the shell.
        var startInfo = new ProcessStartInfo
        {
            FileName = "msiexec.exe",
            Arguments = fullArguments,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            Verb = requiresElevation ? "runas" : null
        };

        Process? process = null;
        try
        {
            process = Process.Start(startInfo);
            if (process == null)
            {
                Log.Warn($"msiexec did not start for '{installerPath}'.");
                return (false, -1);
            }

            await process.WaitForExitAsync(cancellationToken);

            int exitCode = process.ExitCode;
            // Exit codes 0 and 3010 count as success. 1602 becomes cancellation, which the
            // OperationCanceledException handler catches before rethrowing; by then the process
            // has already exited. Any other code is returned as a failure. A declined elevation
            // prompt is rethrown from its own handler, so it skips the catches after it.
            if (exitCode == MsiExitSuccess || exitCode == 3010)
                return (true, exitCode);
            if (exitCode == MsiExitUserCanceled)
                throw new OperationCanceledException();
            return (false, exitCode);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == Win32ErrorCanceled)
        {
            // User declined the UAC prompt
            throw new OperationCanceledException();
        }
        catch (OperationCanceledException)
        {
            // Reached when the token cancels WaitForExitAsync or when exit code 1602 is mapped to
            // cancellation.
            TryKill(process);
            throw;
        }
        catch (Exception ex)
        {
            Log.Warn($"Unexpected error launching msiexec for '{installerPath}': {ex.Message}");
            return (false, -1);
        }
        finally
        {
            process?.Dispose();
        }
    }

    public async Task<(bool Success, int ExitCode)> ExtractAdministrativeAsync(string installerPath,
        string targetDirectory,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(installerPath)) return (false, -1);
        // A null, empty or whitespace target returns (false, -1) without starting msiexec.
        if (string.IsNullOrWhiteSpace(targetDirectory)) return (false, -1);

        string logFileName = $"Extract_{Path.GetFileNameWithoutExtension(installerPath)}_{DateTime.Now:yyyyMMdd_HHmmss}.log";
        string logPath = Path.Combine(Path.GetTempPath(), logFileName);

        // /a runs an administrative install into TARGETDIR, always with no UI, no elevation verb
        // and no window. Only exit code 0 counts as success here.
        string fullArguments = $"/a \"{installerPath}\" TARGETDIR=\"{targetDirectory}\" /qn /L*V \"{logPath}\"";

        var startInfo = new ProcessStartInfo
        {
            FileName = "msiexec.exe",
            Arguments = fullArguments,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        Process? process = null;
        try
        {
            process = Process.Start(startInfo);
            if (process == null)
            {
                Log.Warn($"msiexec administrative install did not start for '{installerPath}'.");
                return (false, -1);
            }

            await process.WaitForExitAsync(cancellationToken);
            int exitCode = process.ExitCode;
            return (exitCode == MsiExitSuccess, exitCode);
        }
        catch (OperationCanceledException)
        {
            TryKill(process);
            throw;
        }
        catch (Exception ex)
        {
            Log.Warn($"Unexpected error launching msiexec administrative install for '{installerPath}': {ex.Message}");
            return (false, -1);
        }
        finally
        {
            process?.Dispose();
        }
    }

    /// <summary>
    /// entireProcessTree also ends any processes msiexec started. A null or already exited process
    /// is skipped, and a failed kill is only logged, so the original cancellation still propagates.
    /// </summary>
    private static void TryKill(Process? process)
    {
        try
        {
            if (process != null && !process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (Exception ex)
        {
            Log.Warn($"Failed to kill msiexec after cancellation: {ex.Message}");
        }
    }
}
