using ZalroRia.AcsBackupTool.Services;
using System.Threading.Tasks;

namespace ZalroRia.UI;

/// <summary>
/// Abstraction for the OS folder-browse dialog. Implementations must be safe to
/// invoke on the UI thread; the call awaits the dialog's modal loop, so callers
/// never block while the user makes its selection.
/// </summary>
public interface IFolderDialogService
{
    /// <summary>
    /// The result type carries the outcome, including a cancelled selection, so callers should
    /// check it rather than expect an exception.
    /// </summary>
    Task<FolderBrowseResult> BrowseFolderAsync();
}
