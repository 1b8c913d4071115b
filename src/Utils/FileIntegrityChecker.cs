using ZalroRia.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;

namespace ZalroRia.Utils
{
    /// <summary>
    /// File Integrity Checker Utility.
    /// </summary>
    internal class FileIntegrityChecker
    {
        /// <summary>
        /// Tests Integrity of File Download against Manifest.
        /// </summary>
        public static async Task<bool> ValidateFileIntegrity(
            string filePath,
            long? expectedLength,
            string expectedSha512,
            bool skipTimeValidityCheck,
            INetworkConnectivityService connectivityService,
            bool neverBeenOnlineOverride = false,
            bool skipCertificateValidation = false)
        {
            // Checks run cheapest first: size, then a full SHA-512 read, then the signature. The
            // first failure shows its own message box and returns false, so a caller sees at most
            // one error dialog per file.
            if (!CheckFileSize(filePath, expectedLength))
                return false;

            if (!await ComputeFileHashAsync(filePath, expectedSha512))
                return false;

            // With this flag set, a null or non-positive length and an empty hash together make
            // the method return true without opening the file.
            if (skipCertificateValidation)
                return true;

            return await IsCertificateValidAsync(filePath, skipTimeValidityCheck, neverBeenOnlineOverride, connectivityService);
        }

        /// <summary>
        /// Checks that File Size matches expected in Manifest.
        /// </summary>
        private static bool CheckFileSize(string filePath, long? expectedLength)
        {
            // A null, zero or negative expected length skips the size check entirely.
            if (expectedLength.HasValue && expectedLength.Value > 0)
            {
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Length != expectedLength.Value)
                {
                    UIManager.MessageBox(filePath + " had unexpected file size.", translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Computes Full File Hash and Compares against Manifest.
        /// </summary>
        private static Task<bool> ComputeFileHashAsync(string filePath, string expectedSha512)
        {
            // Hashing reads the whole file, so it runs on a thread-pool thread instead of the
            // caller's.
            return Task.Run(() =>
            {
                // A null or empty expected hash skips the check, and the file is never opened.
                if (string.IsNullOrEmpty(expectedSha512))
                    return true;

                using (FileStream stream = File.OpenRead(filePath))
                {
                    using (SHA512 sha = SHA512.Create())
                    {
                        var hash = sha.ComputeHash(stream);
                        // Example: bytes 0xAB,0x01 give "AB-01" and then "ab01". SHA-512 yields 64
                        // bytes, so 128 hex characters. The comparison ignores case, so the
                        // manifest may use upper- or lower-case hex.
                        var hashString = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();

                        if (!hashString.Equals(expectedSha512.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
                        {
                            UIManager.MessageBox(filePath + " had unexpected file hash value.", translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                            return false;
                        }
                    }
                }
                return true;
            });
        }

        /// <summary>
        /// Checks that Digital Signature is Valid.
        /// </summary>
        private static async Task<bool> IsCertificateValidAsync(string filePath, bool skipTimeValidityCheck, bool neverBeenOnlineOverride, INetworkConnectivityService connectivityService)
        {
            try
            {
                // Skip zip files as those are handled by the ZIP-based flow before extraction.
                if (Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    return true;

                // CreateFromSignedFile reads the signer certificate of an Authenticode-signed
                // file. An unsigned or unreadable file throws CryptographicException, which is
                // reported by the first catch below.
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                {
                    // Check thumbprint
                    if (!acceptableThumbprints.Contains(cert.Thumbprint))
                    {
                        // The set's comparer ignores case, so upper- and lower-case hex
                        // thumbprints both match.
                        UIManager.MessageBox(string.Concat("Certificate thumbprint of ", filePath, " does not match any of the expected values."), translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                        return false;
                    }

                    // Check certificate subject
                    if (!acceptableSubjects.Contains(cert.Subject))
                    {
                        // The certificate must match both lists. Subject entries must equal
                        // cert.Subject as a whole distinguished name, including component order
                        // and spacing; only case is ignored.
                        UIManager.MessageBox(string.Concat("Certificate subject of ", filePath, " does not match any of the expected values."), translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                        return false;
                    }

                    // Building the chain may fetch revocation data for up to a minute, so it runs
                    // off the calling thread.
                    return await Task.Run(() =>
                    {
                        // Allow for CRL to expire
                        using (var chain = new X509Chain())
                        {
                            // Revocation status is checked for the signer and intermediates but
                            // not for the root.
                            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0); // 1 minute retrieval timeout

                            // essential for Mobile Hotspot scenarios where allowed to be off-line.
                            var networkConnectivity = connectivityService?.IsInternetAvailable ?? false;

                            // A null connectivity service counts as offline. When offline,
                            // revocation is not checked at all.
                            chain.ChainPolicy.RevocationMode = networkConnectivity ? X509RevocationMode.Online : X509RevocationMode.NoCheck;
                            // When set, an expired or not-yet-valid certificate anywhere in the
                            // chain no longer fails the build.
                            chain.ChainPolicy.VerificationFlags = skipTimeValidityCheck ? X509VerificationFlags.IgnoreNotTimeValid : X509VerificationFlags.NoFlag;

                            // Allow selective use of machines that have never had 'Windows Update' cert.
                            if (!networkConnectivity && neverBeenOnlineOverride)
                            {
                                // This only applies when offline and the override is set. The
                                // chain may then end at a root the machine does not trust.
                                chain.ChainPolicy.VerificationFlags |= X509VerificationFlags.AllowUnknownCertificateAuthority;
                            }

                            var chainValid = chain.Build(cert);
                            if (!chainValid)
                            {
                                // Compile a detailed error message
                                var errors = new List<string>();
                                // Each status becomes a "Status: info" line. Null information is
                                // replaced, while empty text stays empty.
                                foreach (X509ChainStatus chainStatus in chain.ChainStatus)
                                {
                                    var statusInfo = chainStatus.StatusInformation?.Trim() ?? "No additional information.";
                                    errors.Add($"{chainStatus.Status}: {statusInfo}");
                                }
                                var detailedError = string.Join("\n", errors);
                                UIManager.MessageBox($"Certificate chain validation of {filePath} failed for the following reasons:\n{detailedError}", translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                            }
                            return chainValid;
                        }
                    });
                }
            }
            catch (CryptographicException ex)
            {
                // This catches unsigned or unreadable files from CreateFromSignedFile as well as
                // chain-building errors.
                UIManager.MessageBox("There was an error verifying the digital signature of the " + filePath + ". " + ex.Message, translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                return false;
            }
            catch (Exception ex)
            {
                UIManager.MessageBox("An unexpected error occurred while verifying the digital signature of " + filePath + ". " + ex.Message, translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// This is captured once at type initialisation, so Configuration.AppInfo.Translation must
        /// be set before this class is first used.
        /// </summary>
        private static readonly DataModels.Translations translation = Configuration.AppInfo.Translation;

        /// <summary>
        /// X509Certificate2.Thumbprint is upper-case hex without spaces, and these entries are
        /// normalised to that form.
        /// </summary>
        private static readonly HashSet<string> acceptableThumbprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "b3f3d32d884cb54b35328693d43ca082e45d0761".Replace(" ", "").ToUpperInvariant(),
            "812a2a7e07661f4ec8864f042a744ab9fb32601e".Replace(" ", "").ToUpperInvariant()
        };

        /// <summary>
        /// Entries are compared against the full cert.Subject. A short entry matches only a subject
        /// that is exactly that string.
        /// </summary>
        private static readonly HashSet<string> acceptableSubjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Northwind",
            "CN=Northwind Systems Ltd, O=Northwind Systems Ltd, L=Sampletown, C=SE",
            "Fabrikam",
            "CN=Fabrikam Corp., OU=Server Platform Engineering, O=Fabrikam Corp., L=Sampleville, S=Texas, C=US"
        };
    }
}
