/*
 * Copies a file in 1 MB chunks with progress reports, cancellation, and pause and resume. Pausing
 * works by holding _pauseSemaphore: PauseAsync takes its only slot and keeps it. The copy loop
 * takes and at once releases that slot before each read, before each write and after the loop, so
 * a copy blocks at its next checkpoint until Resume releases it. _pauseStateSemaphore serializes
 * PauseAsync and Resume so that _isPaused always matches whether the slot is held.
 * CancelAndDeleteAsync removes a partial destination after waiting up to one second for its handle
 * to close.
 */
using ZalroRia.Utils;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.AcsBackupTool.Services
{
    public class FileCopyService : IFileCopyService
    {
        private const int BufferSize = 1024 * 1024; // 1MB buffer
        /// <summary>
        /// Has a count of 1 and a maximum of 1. When free, copying runs. When held by PauseAsync,
        /// copying waits.
        /// </summary>
        private readonly SemaphoreSlim _pauseSemaphore = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _pauseStateSemaphore = new SemaphoreSlim(1, 1);
        private bool _isPaused;

        public async Task PauseAsync()
        {
            await _pauseStateSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // A second pause returns early. Waiting again on a semaphore this code already
                // holds would block forever.
                if (_isPaused)
                {
                    return;
                }

                // This may wait briefly if a copy checkpoint holds the slot between its WaitAsync
                // and Release.
                await _pauseSemaphore.WaitAsync().ConfigureAwait(false);
                _isPaused = true;
            }
            finally
            {
                _pauseStateSemaphore.Release();
            }
        }

        public void Resume()
        {
            // Blocks the caller synchronously. If a PauseAsync is in progress, this waits until
            // that pause has taken the slot.
            _pauseStateSemaphore.Wait();
            try
            {
                // Resume without a pause does nothing. Releasing a semaphore already at its
                // maximum of 1 would throw SemaphoreFullException.
                if (!_isPaused)
                {
                    return;
                }

                _isPaused = false;
                _pauseSemaphore.Release();
            }
            finally
            {
                _pauseStateSemaphore.Release();
            }
        }

        public async Task<bool> CopyFileAsync(
            string source,
            string destination,
            IProgress<double> progress,
            CancellationToken cancellationToken)
        {
            try
            {
                var sourceFileInfo = new FileInfo(source);

                if (!sourceFileInfo.Exists)
                {
                    throw new FileNotFoundException("Source file not found.", source);
                }

                long fileSize = sourceFileInfo.Length;

                // An empty source creates or truncates the destination, reports 100 and skips the
                // loop. This also avoids the division by zero at the percentage step.
                if (fileSize == 0)
                {
                    await using (var emptyDestinationStream = await OpenDestinationStreamAsync(destination, cancellationToken).ConfigureAwait(false))
                    {
                    }
                    progress?.Report(100);
                    return true;
                }

                var buffer = new byte[BufferSize];

                await using var sourceStream = new FileStream(
                    source,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    BufferSize,
                    FileOptions.Asynchronous);

                await using var destinationStream = await OpenDestinationStreamAsync(destination, cancellationToken).ConfigureAwait(false);

                while (true)
                {
                    // The checkpoint before the read. If the token is cancelled while paused,
                    // WaitAsync throws OperationCanceledException.
                    await _pauseSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                    _pauseSemaphore.Release();

                    int bytesRead = await sourceStream.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken).ConfigureAwait(false);
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    // A second checkpoint, so a pause requested during the read holds back the
                    // write.
                    await _pauseSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                    _pauseSemaphore.Release();

                    await destinationStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);

                    // The percentage comes from bytes written. For a 3 MB file, the first 1 MB
                    // chunk gives 1048576 / 3145728 * 100 ≈ 33.3.
                    var progressPercent = (double)destinationStream.Position / fileSize * 100;
                    progress?.Report(progressPercent);
                }

                // The final checkpoint: a pause after the last chunk holds completion until
                // Resume.
                await _pauseSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                _pauseSemaphore.Release();

                // Cancellation that arrives after the last write still throws instead of returning
                // true.
                cancellationToken.ThrowIfCancellationRequested();

                return true;
            }
            catch
            {
                throw;
            }
        }

        private Task<FileStream> OpenDestinationStreamAsync(string destination, CancellationToken cancellationToken)
        {
            // Opening runs on the thread pool so a slow target does not block the caller. The
            // token only stops the open if it is cancelled before the task starts.
            return Task.Run(() => OpenDestinationStream(destination), cancellationToken);
        }

        protected virtual FileStream OpenDestinationStream(string destination)
        {
            // FileMode.Create overwrites an existing file, and FileShare.None keeps others out
            // until the stream is disposed.
            return new FileStream(
                destination,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                BufferSize,
                FileOptions.Asynchronous);
        }

        public Task<bool> CancelAndDeleteAsync(string destinationFile)
        {
            return Task.Run(async () =>
            {
                try
                {
                    // Returns false if the file is already gone. After the wait, a handle that is
                    // still open makes File.Delete throw, which the filter below catches.
                    await WaitForFileToBeFreeAsync(destinationFile, TimeSpan.FromSeconds(1)).ConfigureAwait(false);

                    if (!File.Exists(destinationFile))
                    {
                        return false;
                    }

                    File.Delete(destinationFile);
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Log.Warn($"Could not remove cancelled destination file '{destinationFile}': {ex}");
                    return false;
                }
            });
        }

        private async Task WaitForFileToBeFreeAsync(string path, TimeSpan timeout)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Tries an exclusive open about every 100 ms. Success, a missing file or a missing
            // directory ends the loop. Reaching the timeout simply returns.
            while (stopwatch.Elapsed < timeout)
            {
                try
                {
                    using (OpenFileForExclusiveAccess(path))
                    {
                    }
                    break;
                }
                catch (FileNotFoundException)
                {
                    break;
                }
                catch (DirectoryNotFoundException)
                {
                    break;
                }
                catch (IOException)
                {
                    await Task.Delay(100).ConfigureAwait(false);
                }
            }
        }

        protected virtual FileStream OpenFileForExclusiveAccess(string path)
        {
            // ReadWrite access with FileShare.None fails while any other handle to the file is
            // open, which is how the wait loop detects that the file is still in use.
            return new FileStream(
                path,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.None);
        }
    }
}
