/*
 * Describes one available version: its number, where to download it, the path to its release
 * notes, its file name, length and SHA-512 text.
 */
using System;
using ZalroRia.Utils;

namespace ZalroRia.DataModels
{
    public class VersionInfo
    {
        public Version? VersionNumber { get; set; }
        public string? DownloadUrl { get; set; }
        public string? ReleaseNotesPath { get; set; }
        public string? FileName { get; set; }
        public long Length { get; set; }
        public string? Sha512 { get; set; }

        /// <summary>
        /// Formats all six properties on one line. Null values appear as empty text.
        /// </summary>
        public override string ToString()
        {
            return $"VersionNumber: {VersionNumber}, DownloadUrl: {DownloadUrl}, ReleaseNotesPath: {ReleaseNotesPath}, FileName: {FileName}, Length: {Length}, Sha512: {Sha512}";
        }
    }
}
