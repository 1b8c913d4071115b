/*
 * Opens a path, or reveals a file, through the shell.
 */
namespace ZalroRia.Utils;

public interface IShellService
{
    void Open(string path);

    void RevealFile(string path);
}
