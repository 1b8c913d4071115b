/*
 * Keeps the backup tool's state (backup directory, system backup id, copy status, backup status,
 * overall result and archive path) in the Properties.AcsBackupTool.Default settings object. Every
 * setter writes through by calling Save right away. CopyStatus and BackupStatus are stored as ints
 * and cast back to their enums on read. Request status is the one value not kept in that settings
 * object: it lives in the static BackupToolVariables, yet its setter still calls Save. Reset
 * restores the settings and then saves them.
 */
using ZalroRia.AcsBackupTool.Models;
using ZalroRia.Properties;
using System;

namespace ZalroRia.AcsBackupTool.Services
{
    public class BackupSettingsManager : IBackupSettingsManager
    {
        public string GetBackupDir()
        {
            return Properties.AcsBackupTool.Default.BackupDir;
        }

        public void SetBackupDir(string backupDir)
        {
            Properties.AcsBackupTool.Default.BackupDir = backupDir;
            this.Save();
        }

        public string GetSystemBackupId()
        {
            return Properties.AcsBackupTool.Default.SystemBackupId;
        }

        public void SetSystemBackupId(string systemBackupId)
        {
            Properties.AcsBackupTool.Default.SystemBackupId = systemBackupId;
            this.Save();
        }

        public CopyStatus GetCopyStatus()
        {
            // The stored int is cast straight back. An int with no matching member still casts
            // without error and gives an unnamed enum value.
            return (CopyStatus)Properties.AcsBackupTool.Default.CopyStatus;
        }

        public void SetCopyStatus(CopyStatus copyStatus)
        {
            Properties.AcsBackupTool.Default.CopyStatus = (int)copyStatus;
            this.Save();
        }

        public BackupStatus GetBackupStatus()
        {
            return (BackupStatus)Properties.AcsBackupTool.Default.BackupStatus;
        }

        public void SetBackupStatus(BackupStatus backupStatus)
        {
            Properties.AcsBackupTool.Default.BackupStatus = (int)backupStatus;
            this.Save();
        }

        /// <summary>
        /// Takes the status by name, case-sensitively, through Enum.TryParse. Text it cannot parse
        /// throws ArgumentException, and the stored status is left unchanged.
        /// </summary>
        public void SetBackupStatus(string backupStatusString)
        {
            if (Enum.TryParse(backupStatusString, out BackupStatus backupStatus))
            {
                Properties.AcsBackupTool.Default.BackupStatus = (int)backupStatus;
                this.Save();
            }
            else
            {
                throw new ArgumentException("Invalid backup status: " + backupStatusString);
            }
        }

        public RequestStatus GetRequestStatus()
        {
            // Read from the in-memory static, not from the settings, so this value is lost when
            // the process ends.
            return BackupToolVariables.RequestStatus;
        }

        public void SetRequestStatus(RequestStatus requestStatus)
        {
            BackupToolVariables.RequestStatus = requestStatus;
            // This Save writes whatever settings are pending. The request status itself is not
            // among them.
            this.Save();
        }

        public string GetOverallResult()
        {
            return Properties.AcsBackupTool.Default.OverallResult;
        }

        public void SetOverallResult(string overallResult)
        {
            Properties.AcsBackupTool.Default.OverallResult = overallResult;
            this.Save();
        }

        public string GetArchiveFilePath()
        {
            return Properties.AcsBackupTool.Default.ArchiveFilePath;
        }

        public void SetArchiveFilePath(string archiveFilePath)
        {
            Properties.AcsBackupTool.Default.ArchiveFilePath = archiveFilePath;
            this.Save();
        }

        public void Save()
        {
            Properties.AcsBackupTool.Default.Save();
        }

        public void Reset()
        {
            // Save runs after Reset so that the restored values are written to storage, not only
            // held in memory.
            Properties.AcsBackupTool.Default.Reset();
            this.Save();
        }
    }
}
