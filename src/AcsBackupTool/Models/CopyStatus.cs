/*
 * Lists file-copy progress states, implicitly numbered from NotStarted at zero.
 */
namespace ZalroRia.AcsBackupTool.Models
{
    public enum CopyStatus
    {
        NotStarted,
        Waiting,
        FileCreated,
        FileRemoved,
        FileCopied
    }
}
