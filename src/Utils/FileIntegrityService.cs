using System;
using System.Threading.Tasks;

namespace ZalroRia.Utils
{
    /// <summary>
    /// File integrity validation service that wraps the existing FileIntegrityChecker utility.
    /// Provides dependency injection support while preserving existing functionality.
    /// </summary>
    public class FileIntegrityService : IFileIntegrityService
    {
        /// <summary>
        /// One service is used for every call, and connectivity is read again at each chain build,
        /// so the offline decision is made per validation.
        /// </summary>
        private readonly INetworkConnectivityService _connectivityService;
        
        /// <summary>
        /// Initializes a new instance of the FileIntegrityService class.
        /// </summary>
        /// <param name="connectivityService">Service for checking network connectivity during certificate validation.</param>
        /// <exception cref="ArgumentNullException">Thrown when connectivityService is null.</exception>
        public FileIntegrityService(INetworkConnectivityService connectivityService)
        {
            // Null is rejected even though the checker would treat a null service as offline.
            // Through this class, revocation mode therefore always follows the reported
            // connectivity.
            _connectivityService = connectivityService ?? throw new ArgumentNullException(nameof(connectivityService));
        }
        
        /// <summary>
        /// Validates the integrity of a file against expected properties.
        /// Performs file size validation, hash computation, and digital signature verification.
        /// </summary>
        /// <param name="filePath">The path to the file to validate.</param>
        /// <param name="expectedLength">The expected file size in bytes, or null to skip size validation.</param>
        /// <param name="expectedSha512">The expected SHA512 hash in hex format, or null to skip hash validation.</param>
        /// <param name="skipTimeValidityCheck">Whether to skip time validity checks during certificate validation.</param>
        /// <param name="neverBeenOnlineOverride">Whether to allow validation for devices that have never been online.</param>
        /// <param name="skipCertificateValidation">Whether to skip digital signature validation entirely.</param>
        /// <returns>True if the file passes all enabled validation checks; otherwise, false.</returns>
        public Task<bool> ValidateFileIntegrity(
            string filePath,
            long? expectedLength,
            string expectedSha512,
            bool skipTimeValidityCheck,
            bool neverBeenOnlineOverride = false,
            bool skipCertificateValidation = false)
        {
            // Arguments pass through unchanged. An empty hash also skips the hash check, and a
            // length of zero or less also skips the size check.
            return FileIntegrityChecker.ValidateFileIntegrity(
                filePath, 
                expectedLength, 
                expectedSha512, 
                skipTimeValidityCheck, 
                _connectivityService,
                neverBeenOnlineOverride, 
                skipCertificateValidation);
        }
    }
}
