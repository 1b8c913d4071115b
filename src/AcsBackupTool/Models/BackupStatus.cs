/*
 * Lists the states a backup can report, numbered from zero in declaration order.
 */
namespace ZalroRia.AcsBackupTool.Models
{
    public enum BackupStatus
    {
        NotStarted,
        Waiting,
        Completed,
        CompletedSuccess,
        CompletedPartialSuccess,
        NotFound,
        Cancelled,
        Failed,
        InternalError
    }
}
