namespace ZalroRia.Utils;

/// <summary>
/// SHA-512 file-integrity check.
/// </summary>
public interface IFileIntegrityService
{
    /// <summary>
    /// Validates a file against an expected SHA-512 hash.
    /// </summary>
    /// <param name="filePath">Full path to the file to validate.</param>
    /// <param name="expectedLength">Expected file length in bytes. Pass null to skip the length comparison.</param>
    /// <param name="expectedSha512">Base64-encoded SHA-512 hash.</param>
    /// <param name="skipTimeValidityCheck">Skip certificate validity-period checks.</param>
    /// <param name="neverBeenOnlineOverride">Skip network-dependent cert checks (use when aware of first launch).</param>
    /// <param name="skipCertificateValidation">When true, skips the digital signature check.</param>
    /// <returns>True if file passes all mandatory validations.</returns>
    Task<bool> ValidateFileIntegrity(string filePath, long? expectedLength, string expectedSha512, bool skipTimeValidityCheck = false, bool neverBeenOnlineOverride = false, bool skipCertificateValidation = false);
}
