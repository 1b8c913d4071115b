/*
 * Deletes files and directories that may be briefly locked by retrying on IOException or
 * UnauthorizedAccessException with a fixed pause, returning success plus the last error.
 * CleanupWorkDirAsync uses the directory retry and then removes an emptied parent folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ZalroRia.Utils;

public static class FileCleanupUtils
{
    public static async Task CleanupWorkDirAsync(string workDir)
    {
        if (string.IsNullOrWhiteSpace(workDir))
            return;

        // Eight attempts 250 ms apart wait at most about 1.75 seconds, since no pause follows the
        // last attempt.
        var (deleted, err) = await TryDeleteDirectoryWithRetryAsync(workDir, 8, 250);

        if (!deleted)
        {
            Log.Warn($"Could not delete workDir after retries: {workDir}. {err?.Message}");
            return;
        }

        // Optional: remove parent folder if empty
        string parentDir = Path.GetDirectoryName(workDir);
        if (!string.IsNullOrWhiteSpace(parentDir) && Directory.Exists(parentDir))
        {
            try
            {
                // Only a parent with no entries is removed; the non-recursive delete fails rather
                // than removing content added meanwhile, and that failure is only logged.
                if (!Directory.EnumerateFileSystemEntries(parentDir).Any())
                    await Task.Run(() => Directory.Delete(parentDir));
            }
            catch (Exception ex)
            {
                Log.Warn($"Could not delete parent directory: {parentDir}. {ex.Message}");
            }
        }
    }

    public static async Task<(bool Success, Exception? Error)> TryDeleteFileWithRetryAsync(
        string path,
        int retries = 8,
        int delayMs = 250)
    {
        // A blank path or a file already gone counts as success.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return (true, null);

        Exception? last = null;

        for (int i = 0; i < retries; i++)
        {
            try
            {
                File.Delete(path);
                return (true, null);
            }
            catch (IOException ex)
            {
                last = ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                last = ex;
            }

            // No pause after the final attempt; with retries of 0 or less the loop never runs and
            // (false, null) is returned.
            if (i < retries - 1)
                await Task.Delay(delayMs);
        }

        return (false, last);
    }

    public static async Task<(bool Success, Exception? Error)> TryDeleteDirectoryWithRetryAsync(
        string path,
        int retries = 8,
        int delayMs = 250)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return (true, null);

        Exception? last = null;

        for (int i = 0; i < retries; i++)
        {
            try
            {
                // Runs on the thread pool so the caller's thread is not blocked by a large
                // recursive delete.
                await Task.Run(() => Directory.Delete(path, true));
                return (true, null);
            }
            catch (DirectoryNotFoundException)
            {
                // A directory removed elsewhere between the check and the delete counts as
                // success.
                return (true, null);
            }
            catch (IOException ex)
            {
                last = ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                last = ex;
            }

            if (i < retries - 1)
                await Task.Delay(delayMs);
        }

        return (false, last);
    }
}
