/*
 * Wraps the synchronous Win32FolderPicker.PickFolder in a completed task, so the dialog runs on
 * the calling thread.
 */
using System;
using System.Threading.Tasks;

namespace ZalroRia.AcsBackupTool.Services
{
    public class FolderPickerService : IFolderPickerService
    {
        public Task<string> PickFolderAsync(IntPtr ownerWindowHandle)
        {
            return Task.FromResult(Win32FolderPicker.PickFolder(ownerWindowHandle));
        }
    }
}
