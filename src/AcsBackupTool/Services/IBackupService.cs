/*
 * Declares starting a system backup, fetching its BackupStatus, refreshing endpoint URLs, and an
 * event carrying a message and an Exception.
 */
using ZalroRia.AcsBackupTool.Models;
using System;
using System.Threading.Tasks;

namespace ZalroRia.AcsBackupTool.Services
{
    public interface IBackupService
    {
        event Action<string, Exception> UpdateUIAndHandleExceptionEvent;

        Task<BackupStatus> GetSystemBackupResult();

        Task StartSystemBackup();

        void UpdateEndpointUrls();
    }
}
