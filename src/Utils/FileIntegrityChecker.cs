/*
 * Verifies a downloaded file in stages and stops at the first one that fails. It checks the byte
 * length against an expected length and the SHA-512 digest against an expected hex string. Unless
 * the caller skips it, it then checks the signer certificate against fixed thumbprint and subject
 * sets, the file's hash against its Authenticode signature, and finally an X509Chain build. Each
 * failing stage shows an error message box naming the file and returns false, so callers see only
 * a bool. Three static readonly fields are shared: the translation that supplies the dialog title
 * and the two allow-lists.
 */
using ZalroRia.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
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
            // The cheap length check runs first, so a truncated download is rejected before the
            // whole file is read for hashing.
            if (!CheckFileSize(filePath, expectedLength))
                return false;

            if (!await ComputeFileHashAsync(filePath, expectedSha512))
                return false;

            // With skipCertificateValidation set, a file that passes size and hash is accepted,
            // and skipTimeValidityCheck, neverBeenOnlineOverride and connectivityService go
            // unused.
            if (skipCertificateValidation)
                return true;

            return await IsCertificateValidAsync(filePath, skipTimeValidityCheck, neverBeenOnlineOverride, connectivityService);
        }

        /// <summary>
        /// Checks that File Size matches expected in Manifest.
        /// </summary>
        private static bool CheckFileSize(string filePath, long? expectedLength)
        {
            // A null, zero or negative expected length turns the check off. For example,
            // expectedLength 0 returns true without opening the file.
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
            // Hashing runs as a thread-pool task so that reading a large file does not block the
            // awaiting caller; any mismatch message box is raised from that task.
            return Task.Run(() =>
            {
                // A null or empty expected hash turns the check off, as a missing length does in
                // CheckFileSize.
                if (string.IsNullOrEmpty(expectedSha512))
                    return true;

                using (FileStream stream = File.OpenRead(filePath))
                {
                    using (SHA512 sha = SHA512.Create())
                    {
                        var hash = sha.ComputeHash(stream);
                        // BitConverter gives dash-separated uppercase pairs, so bytes 0xAB,0x01
                        // become "AB-01" and then "ab01". SHA-512's 64 bytes give 128 hex
                        // characters.
                        var hashString = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();

                        // The comparison ignores case, so an uppercase manifest value matches too.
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
            // Both catch blocks turn any exception from certificate reading, WinVerifyTrust or the
            // awaited chain task into a message box and false, so this method reports failure
            // rather than throwing.
            try
            {
                // Skip zip files as those are handled by the ZIP-based flow before extraction.
                if (Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    return true;

                // CreateFromSignedFile throws CryptographicException for an unsigned file, and the
                // first catch reports it. The X509Certificate2 wrapper supplies Thumbprint and is
                // what X509Chain.Build takes; the using keeps it alive until the awaited chain
                // task finishes.
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                {
                    // Check thumbprint
                    if (!acceptableThumbprints.Contains(cert.Thumbprint))
                    {
                        UIManager.MessageBox(string.Concat("Certificate thumbprint of ", filePath, " does not match any of the expected values."), translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                        return false;
                    }

                    // Check certificate subject
                    if (!acceptableSubjects.Contains(cert.Subject))
                    {
                        UIManager.MessageBox(string.Concat("Certificate subject of ", filePath, " does not match any of the expected values."), translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                        return false;
                    }

                    // CreateFromSignedFile only reads the signer certificate; WinVerifyTrust checks
                    // that the file still matches its signature.
                    if (!IsAuthenticodeSignatureValid(filePath))
                    {
                        UIManager.MessageBox(string.Concat("Digital signature of ", filePath, " does not match the file."), translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
                        return false;
                    }

                    // Chain building may fetch revocation data over the network, so it runs as a
                    // task. It is awaited inside the using and the try so the certificate stays
                    // undisposed and its exceptions reach the catch blocks.
                    return await Task.Run(() =>
                    {
                        // Allow for CRL to expire
                        using (var chain = new X509Chain())
                        {
                            // ExcludeRoot checks revocation for every certificate in the chain
                            // except the root.
                            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0); // 1 minute retrieval timeout

                            // essential for Mobile Hotspot scenarios where allowed to be off-line.
                            var networkConnectivity = connectivityService?.IsInternetAvailable ?? false;

                            // When offline, revocation is not checked at all, so missing
                            // revocation lists cannot fail the build. A null service counts as
                            // offline.
                            chain.ChainPolicy.RevocationMode = networkConnectivity ? X509RevocationMode.Online : X509RevocationMode.NoCheck;
                            // This assignment replaces all flags, so the OR below has to come
                            // after it.
                            chain.ChainPolicy.VerificationFlags = skipTimeValidityCheck ? X509VerificationFlags.IgnoreNotTimeValid : X509VerificationFlags.NoFlag;

                            // Allow selective use of machines that have never had 'Windows Update' cert.
                            if (!networkConnectivity && neverBeenOnlineOverride)
                            {
                                // An unknown root is tolerated only when the machine is offline
                                // and the override is set. Online, neverBeenOnlineOverride has no
                                // effect.
                                chain.ChainPolicy.VerificationFlags |= X509VerificationFlags.AllowUnknownCertificateAuthority;
                            }

                            // Build returns false when any status breaks the chain under this
                            // policy; the flags above decide which statuses are tolerated.
                            var chainValid = chain.Build(cert);
                            if (!chainValid)
                            {
                                // Compile a detailed error message
                                var errors = new List<string>();
                                // Each status becomes one line of the form status name, colon,
                                // text. A null StatusInformation gets fixed wording, while an
                                // empty one stays empty.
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
        /// The Guid is marshalled as a pointer to the struct, matching the native action-ID
        /// parameter; a result of 0 means the check passed.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

        /// <summary>
        /// Checks only the file's hash against its Authenticode signature (WTD_HASH_ONLY_FLAG, no
        /// revocation); the chain is left to the X509Chain policy above. WINTRUST_FILE_INFO and
        /// WINTRUST_DATA are built by hand, with offsets scaled by IntPtr.Size.
        /// </summary>
        internal static bool IsAuthenticodeSignatureValid(string filePath)
        {
            // Offsets follow pointer size. For example, with 8-byte pointers p is 8 and the block
            // is 88 bytes. The UI choice sits at 24, the union choice at 32, the file-info pointer
            // at 40 and the provider flags at 72, while the file-info block is 32 bytes.
            int p = IntPtr.Size;
            int trustDataSize = 10 * p + 8;
            // fileInfo stores this pointer, so the path must stay allocated until WinVerifyTrust
            // returns. The finally frees all three blocks even if the call throws.
            IntPtr path = Marshal.StringToHGlobalUni(filePath);
            IntPtr fileInfo = Marshal.AllocHGlobal(4 * p);
            IntPtr trustData = Marshal.AllocHGlobal(trustDataSize);
            try
            {
                // WINTRUST_FILE_INFO
                Marshal.WriteInt32(fileInfo, 0, 4 * p);
                Marshal.WriteIntPtr(fileInfo, p, path);
                Marshal.WriteIntPtr(fileInfo, 2 * p, IntPtr.Zero);
                Marshal.WriteIntPtr(fileInfo, 3 * p, IntPtr.Zero);
                // WINTRUST_DATA
                for (int i = 0; i < trustDataSize; i++)
                {
                    // Zeroing first leaves every field not written below at zero, including the
                    // callback pointers, revocation checks, state action and UI context.
                    Marshal.WriteByte(trustData, i, 0);
                }
                Marshal.WriteInt32(trustData, 0, trustDataSize);
                Marshal.WriteInt32(trustData, 3 * p, 2); // WTD_UI_NONE
                Marshal.WriteInt32(trustData, 3 * p + 8, 1); // WTD_CHOICE_FILE
                Marshal.WriteIntPtr(trustData, 4 * p + 8, fileInfo);
                Marshal.WriteInt32(trustData, 8 * p + 8, 0x200); // WTD_HASH_ONLY_FLAG
                // WINTRUST_ACTION_GENERIC_VERIFY_V2
                return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), trustData) == 0;
            }
            finally
            {
                Marshal.FreeHGlobal(trustData);
                Marshal.FreeHGlobal(fileInfo);
                Marshal.FreeHGlobal(path);
            }
        }

        /// <summary>
        /// Read once when the type initializes; it supplies only the Error title used by every
        /// message box here.
        /// </summary>
        private static readonly DataModels.Translations translation = Configuration.AppInfo.Translation;

        /// <summary>
        /// Lookup ignores case, so these hex entries match cert.Thumbprint in either case. A
        /// certificate must also pass the subject check and the signature check.
        /// </summary>
        internal static readonly HashSet<string> acceptableThumbprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "b3f3d32d884cb54b35328693d43ca082e45d0761".Replace(" ", "").ToUpperInvariant(),
            "812a2a7e07661f4ec8864f042a744ab9fb32601e".Replace(" ", "").ToUpperInvariant()
        };

        /// <summary>
        /// cert.Subject is the full distinguished name, so a short entry matches only a certificate
        /// whose whole subject is exactly that text.
        /// </summary>
        internal static readonly HashSet<string> acceptableSubjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Northwind",
            "CN=Northwind Systems Ltd, O=Northwind Systems Ltd, L=Sampletown, C=SE",
            "Fabrikam",
            "CN=Fabrikam Corp., OU=Server Platform Engineering, O=Fabrikam Corp., L=Sampleville, S=Texas, C=US"
        };
    }
}
