/*
 * Declares get and set pairs for the backup's state: destination folder, system backup id,
 * CopyStatus, BackupStatus, RequestStatus, overall result text and archive file path, plus Reset
 * and Save.
 */
using ZalroRia.AcsBackupTool.Models;

namespace ZalroRia.AcsBackupTool.Services
{
    public interface IBackupSettingsManager
    {
        string GetBackupDir();

        void SetBackupDir(string backupDir);

        string GetSystemBackupId();

        void SetSystemBackupId(string systemBackupId);

        CopyStatus GetCopyStatus();

        void SetCopyStatus(CopyStatus copyStatus);

        BackupStatus GetBackupStatus();

        void SetBackupStatus(BackupStatus backupStatus);

        /// <summary>
        /// Second overload, taking the status as a string rather than a BackupStatus value.
        /// </summary>
        void SetBackupStatus(string backupStatusString);

        RequestStatus GetRequestStatus();

        void SetRequestStatus(RequestStatus requestStatus);

        string GetOverallResult();

        void SetOverallResult(string overallResult);

        string GetArchiveFilePath();

        void SetArchiveFilePath(string archiveFilePath);

        void Reset();

        void Save();
    }
}
