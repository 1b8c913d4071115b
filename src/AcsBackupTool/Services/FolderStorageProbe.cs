/*
 * Reports a folder's file-system name and the free bytes available to the caller, or null when
 * these can't be read. GetStorageInfo takes the path's root. It sends UNC roots to the
 * IWindowsStorageApi wrapper, which calls kernel32 through P/Invoke, and sends all other roots to
 * DriveInfo. Win32 error codes from the wrapper become warning log entries. On a share, readable
 * free space with an unreadable file-system name still yields a result, with an empty name.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ZalroRia.Utils;

namespace ZalroRia.AcsBackupTool.Services
{
    internal interface IFolderStorageProbe
    {
        FolderStorageInfo GetStorageInfo(string folderPath);
    }

    internal interface IWindowsStorageApi
    {
        bool TryGetFreeSpace(string path, out long availableFreeSpace, out int errorCode);
        bool TryGetFileSystem(string rootPath, out string fileSystem, out int errorCode);
    }

    internal sealed class FolderStorageProbe : IFolderStorageProbe
    {
        private readonly IWindowsStorageApi _windowsStorageApi;

        internal FolderStorageProbe(IWindowsStorageApi windowsStorageApi)
        {
            _windowsStorageApi = windowsStorageApi
                ?? throw new ArgumentNullException(nameof(windowsStorageApi));
        }

        /// <summary>
        /// Returns null for a rootless path, an unready drive or a failed free-space read. It also
        /// returns null on an ArgumentException, IOException or UnauthorizedAccessException; any
        /// other exception reaches the caller. Example: C:\ goes the local way and \\host\share the
        /// network way.
        /// </summary>
        public FolderStorageInfo GetStorageInfo(string folderPath)
        {
            try
            {
                // A relative path such as Backups has an empty root and ends here with null.
                var root = Path.GetPathRoot(folderPath);
                if (string.IsNullOrWhiteSpace(root))
                    return null;

                return root.StartsWith(@"\\", StringComparison.Ordinal)
                    ? GetNetworkStorageInfo(folderPath, root)
                    : GetLocalStorageInfo(folderPath, root);
            }
            catch (Exception exception)
                when (exception is ArgumentException or IOException or UnauthorizedAccessException)
            {
                Log.Warn($"Could not read storage information for '{folderPath}': {exception}");
                return null;
            }
        }

        private static FolderStorageInfo GetLocalStorageInfo(string folderPath, string root)
        {
            var drive = new DriveInfo(root);
            // Reading DriveFormat or AvailableFreeSpace on a drive that isn't ready throws
            // IOException, so that case is logged and returned as null first.
            if (!drive.IsReady)
            {
                Log.Warn($"Drive '{root}' is not ready for path '{folderPath}'.");
                return null;
            }

            // AvailableFreeSpace counts only the bytes the current user may use, which matches the
            // first output of GetDiskFreeSpaceEx on the network branch.
            return new FolderStorageInfo(drive.DriveFormat, drive.AvailableFreeSpace);
        }

        private FolderStorageInfo GetNetworkStorageInfo(string folderPath, string root)
        {
            // Queries with the full folder path rather than the share root; a failure here drops
            // the whole result.
            if (!_windowsStorageApi.TryGetFreeSpace(
                    folderPath,
                    out var freeSpace,
                    out var freeSpaceError))
            {
                LogWin32Failure("read free space", folderPath, freeSpaceError);
                return null;
            }

            // GetVolumeInformation needs a trailing backslash, which a UNC root lacks:
            // \\host\share becomes \\host\share\.
            var fileSystemRoot = root.EndsWith(@"\", StringComparison.Ordinal)
                ? root
                : root + @"\";

            if (!_windowsStorageApi.TryGetFileSystem(
                    fileSystemRoot,
                    out var fileSystem,
                    out var fileSystemError))
            {
                LogWin32Failure("read file system", fileSystemRoot, fileSystemError);
                // A missing file-system name isn't fatal: the free space already read is kept.
                return new FolderStorageInfo(string.Empty, freeSpace);
            }

            return new FolderStorageInfo(fileSystem, freeSpace);
        }

        private static void LogWin32Failure(string operation, string path, int errorCode)
        {
            // The Win32Exception is never thrown; it only supplies the system's text for the error
            // code.
            var message = new System.ComponentModel.Win32Exception(errorCode).Message;
            Log.Warn($"Could not {operation} for '{path}'. Win32 error {errorCode}: {message}");
        }
    }

    internal sealed class WindowsStorageApi : IWindowsStorageApi
    {
        private const int MaxFileSystemNameLength = 256;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error see this call's error, and CharSet.Unicode
        /// marshals the strings as UTF-16 for the wide export.
        /// </summary>
        [DllImport(
            "kernel32.dll",
            SetLastError = true,
            CharSet = CharSet.Unicode,
            EntryPoint = "GetDiskFreeSpaceEx")]
        private static extern bool GetDiskFreeSpaceEx(
            string lpDirectoryName,
            out ulong lpFreeBytesAvailable,
            out ulong lpTotalNumberOfBytes,
            out ulong lpTotalNumberOfFreeBytes);

        [DllImport(
            "kernel32.dll",
            SetLastError = true,
            CharSet = CharSet.Unicode,
            EntryPoint = "GetVolumeInformation")]
        private static extern bool GetVolumeInformation(
            string lpRootPathName,
            StringBuilder lpVolumeNameBuffer,
            int nVolumeNameSize,
            out uint lpVolumeSerialNumber,
            out uint lpMaximumComponentLength,
            out uint lpFileSystemFlags,
            StringBuilder lpFileSystemNameBuffer,
            int nFileSystemNameSize);

        public bool TryGetFreeSpace(string path, out long availableFreeSpace, out int errorCode)
        {
            availableFreeSpace = 0;
            errorCode = 0;

            if (!GetDiskFreeSpaceEx(
                    path,
                    out var free,
                    out _,
                    out _))
            {
                // Read straight after the failing call, before other interop can overwrite the
                // last error.
                errorCode = Marshal.GetLastWin32Error();
                return false;
            }

            // Clamps instead of casting unchecked, which would turn a value of 2^63 bytes into
            // long.MinValue.
            availableFreeSpace = free > long.MaxValue
                ? long.MaxValue
                : (long)free;
            return true;
        }

        public bool TryGetFileSystem(string rootPath, out string fileSystem, out int errorCode)
        {
            fileSystem = string.Empty;
            errorCode = 0;

            var fileSystemName = new StringBuilder(MaxFileSystemNameLength);
            // A null volume-name buffer with size 0 skips the label, so only the file-system name
            // is filled.
            if (!GetVolumeInformation(
                    rootPath,
                    null,
                    0,
                    out _,
                    out _,
                    out _,
                    fileSystemName,
                    fileSystemName.Capacity))
            {
                errorCode = Marshal.GetLastWin32Error();
                return false;
            }

            fileSystem = fileSystemName.ToString();
            return true;
        }
    }
}
