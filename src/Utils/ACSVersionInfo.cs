/*
 * Plain holder for a version number string and the paths to its installer and release notes.
 */
namespace ZalroRia.Utils
{
    public class AcsVersionInfo
    {
        public string VersionNumber { get; set; }
        public string InstallerPath { get; set; }
        public string ReleaseNotesPath { get; set; }
    }
}
