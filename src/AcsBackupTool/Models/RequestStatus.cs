/*
 * Two request outcomes, with Fail as zero and so the default.
 */
namespace ZalroRia.AcsBackupTool.Models
{
    public enum RequestStatus
    {
        Fail,
        Success
    }
}
