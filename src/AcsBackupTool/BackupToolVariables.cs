/*
 * Static state shared across the backup tool: the backup folder, edition name, request status and
 * the chosen file and drive details, which the page clears on unload.
 */
using ZalroRia.AcsBackupTool.Models;

namespace ZalroRia.AcsBackupTool
{
    public class BackupToolVariables
    {
        public static string SelectedAcsFileToCopy { get; set; } = string.Empty;
        public static string SelectedDriveFileSystem { get; set; } = string.Empty;
        public static long SelectedDriveFreeAvailableSpace { get; set; }
        public static string DestinationPathSelection { get; set; } = string.Empty;
        public static string BackupDir { get; set; } = string.Empty;

        public static RequestStatus RequestStatus { get; set; }
        public static string TrackType { get; set; } = string.Empty;
    }
}
