/*
 * Declares folder browsing that returns a FolderBrowseResult and folder picking that returns a
 * path, each given an owner window handle; FolderBrowseStatus defaults to Cancelled.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace ZalroRia.AcsBackupTool.Services
{
    public enum FolderBrowseStatus
    {
        Cancelled,
        Unusable,
        Selected
    }

    public interface IFolderBrowseService
    {
        Task<FolderBrowseResult> BrowseForDestinationAsync(nint ownerWindowHandle);
    }

    public interface IFolderPickerService
    {
        Task<string> PickFolderAsync(nint ownerWindowHandle);
    }
}
