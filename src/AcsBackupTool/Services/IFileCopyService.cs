/*
 * Declares an asynchronous file copy with double progress and cancellation, plus cancel-and-delete
 * of a path, pause and resume.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.AcsBackupTool.Services
{
    public interface IFileCopyService
    {
        Task<bool> CopyFileAsync(string source, string destination, IProgress<double> progress, CancellationToken cancellationToken);

        Task<bool> CancelAndDeleteAsync(string path);

        Task PauseAsync();

        void Resume();
    }
}
