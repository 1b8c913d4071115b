/*
 * Exposes the Documents path plus file and directory existence checks.
 */
namespace ZalroRia.Utils;

public interface IFileSystemService
{
    string DocumentsPath { get; }

    bool FileExists(string path);

    bool DirectoryExists(string path);
}
