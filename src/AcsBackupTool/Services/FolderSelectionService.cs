/*
 * Turns a folder path into a FolderSelection, using the injected storage probe to supply the file
 * system name and free space. It returns null when the path is blank or the probe returns null.
 * Apply copies a selection into the static BackupToolVariables fields. FolderStorageInfo holds the
 * same two storage values.
 */
using ZalroRia.Utils;
using System;
using System.IO;

namespace ZalroRia.AcsBackupTool.Services
{
    public class FolderSelectionService
    {
        private readonly IFolderStorageProbe _storageProbe;

        internal FolderSelectionService(IFolderStorageProbe storageProbe)
        {
            _storageProbe = storageProbe ?? throw new ArgumentNullException(nameof(storageProbe));
        }

        public FolderSelection CreateSelection(string folderPath)
        {
            // A null, empty or whitespace path returns null without calling the probe.
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return null;
            }

            var storageInfo = _storageProbe.GetStorageInfo(folderPath);

            // A null probe result means the folder cannot be used. FolderBrowseService maps that
            // null to Unusable.
            if (storageInfo != null)
            {
                return new FolderSelection(folderPath, storageInfo.FileSystem, storageInfo.AvailableFreeSpace);
            }

            return null;
        }

        public static void Apply(FolderSelection selection)
        {
            // A null selection is ignored, which leaves the previously applied values in place.
            if (selection == null)
            {
                return;
            }

            // All three static values are written together, so the path, file system and free
            // space stay consistent.
            BackupToolVariables.DestinationPathSelection = selection.Path;
            BackupToolVariables.SelectedDriveFileSystem = selection.DriveFileSystem;
            BackupToolVariables.SelectedDriveFreeAvailableSpace = selection.AvailableFreeSpace;
        }
    }

    public class FolderSelection
    {
        public FolderSelection(string path, string driveFileSystem, long availableFreeSpace)
        {
            Path = path;
            DriveFileSystem = driveFileSystem;
            AvailableFreeSpace = availableFreeSpace;
        }

        public string Path { get; }

        public string DriveFileSystem { get; }

        public long AvailableFreeSpace { get; }
    }

    internal sealed class FolderStorageInfo
    {
        internal FolderStorageInfo(string fileSystem, long availableFreeSpace)
        {
            FileSystem = fileSystem;
            AvailableFreeSpace = availableFreeSpace;
        }

        internal string FileSystem { get; }

        internal long AvailableFreeSpace { get; }
    }
}
