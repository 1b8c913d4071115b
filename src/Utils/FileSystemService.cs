using System;
using System.IO;

namespace ZalroRia.Utils
{
    /// <summary>
    /// File system abstraction service that wraps System.IO operations.
    /// Provides dependency injection support for file system operations.
    /// </summary>
    public sealed class FileSystemService : IFileSystemService
    {
        /// <summary>
        /// Gets the path to the user's Documents folder.
        /// </summary>
        public string DocumentsPath => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        
        /// <summary>
        /// Checks whether a file exists at the specified path.
        /// </summary>
        /// <param name="path">The file path to check.</param>
        /// <returns>True if the file exists; otherwise, false.</returns>
        public bool FileExists(string path) => File.Exists(path);
        
        /// <summary>
        /// Checks whether a directory exists at the specified path.
        /// </summary>
        /// <param name="path">The directory path to check.</param>
        /// <returns>True if the directory exists; otherwise, false.</returns>
        public bool DirectoryExists(string path) => Directory.Exists(path);
    }
}
