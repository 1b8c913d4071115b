using System;
using System.IO;

namespace ZalroRia.Utils.UpdateServices
{
    /// <summary>
    /// Validates remote-controlled installer file name and download URL metadata before
    /// it is used by the installer download and launch path.
    /// </summary>
    public static class InstallerMetadataValidator
    {
        private const string TelvonexApexHost = "vendor.example";
        // Subdomain check anchors at the dot boundary so an unrelated host that merely
        // ends with the same letters cannot satisfy it via a bare substring match.
        private const string TelvonexHostSuffix = ".vendor.example";

        /// <summary>
        /// Returns true if the given file name is a single, well-formed installer file name
        /// with a known package extension. The name must not contain any path component, so
        /// it can only ever refer to a file inside the download directory.
        /// </summary>
        public static bool IsValidInstallerFileName(string? fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return false;

            // Rejects any path part, for example "..\\a.msi" or "sub/a.msi", because GetFileName
            // would strip it and the result would differ.
            if (Path.GetFileName(fileName) != fileName)
                return false;

            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;

            string extension = Path.GetExtension(fileName);
            // The extension check ignores case, so "Setup.MSI" passes while "setup.msi.exe" fails.
            return extension.Equals(".msi", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".zip", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true if the given URL is safe to download an installer from: it must parse
        /// as an absolute URI with the https scheme and point at the vendor's apex host or
        /// any of its subdomains.
        /// </summary>
        public static bool IsValidDownloadUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
                return false;

            if (uri.Scheme != Uri.UriSchemeHttps)
                return false;

            string host = uri.Host;
            // The host must equal the apex or end with the dotted suffix, for example
            // "cdn.vendor.example" passes and "evilvendor.example" fails.
            return host.Equals(TelvonexApexHost, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(TelvonexHostSuffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a log-safe description of a URL (scheme plus host only, with any
        /// userinfo and embedded query/fragment secrets stripped). Never logs the full URL.
        /// </summary>
        public static string DescribeUrlForLog(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return "<empty>";

            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
                return "<unparseable>";

            // The port, path, query, fragment and userinfo are all dropped from the logged text.
            return $"{uri.Scheme}://{uri.Host}";
        }
    }
}
