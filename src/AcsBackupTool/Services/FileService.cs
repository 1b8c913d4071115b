/*
 * Static helpers that give a file's size, with 0 for missing paths, and format a byte count with
 * 1024-based units.
 */
using System.IO;

namespace ZalroRia.AcsBackupTool.Services
{
    public class FileService
    {
        public static long GetFileSize(string FilePath)
        {
            // A missing file, or a null or empty path, makes File.Exists false, so the result is
            // 0.
            if (File.Exists(FilePath))
            {
                return new FileInfo(FilePath).Length;
            }
            return 0;
        }

        public static string FormatFileSize(long fileSizeInBytes)
        {
            // Uses 1024-based thresholds: 1536 gives "1.50 KB" and 5368709120 gives "5.00 GB". F2
            // follows the current culture, so the decimal separator may be a comma.
            if (fileSizeInBytes >= 1024 * 1024 * 1024)
            {
                return $"{(double)fileSizeInBytes / (1024 * 1024 * 1024):F2} GB";
            }
            else if (fileSizeInBytes >= 1024 * 1024)
            {
                return $"{(double)fileSizeInBytes / (1024 * 1024):F2} MB";
            }
            else if (fileSizeInBytes >= 1024)
            {
                return $"{(double)fileSizeInBytes / 1024:F2} KB";
            }
            else
            {
                return $"{fileSizeInBytes} bytes";
            }
        }
    }
}
