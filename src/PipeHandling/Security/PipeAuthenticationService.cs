using System;
using System.Security.Cryptography;
using System.Text;

namespace ZalroRia.PipeHandling.Security
{
    /// <summary>
    /// HMAC-SHA256 authentication service for pipe messages.
    /// Generates 256-bit tokens and signs messages using constant-time HMAC.
    /// </summary>
    public sealed class PipeAuthenticationService : IPipeAuthenticationService
    {
        /// <summary>
        /// 32 random bytes give 256 bits of key material and encode to 44 Base64 characters.
        /// </summary>
        private const int TokenLength = 32; // 256-bit token

        /// <summary>
        /// Generates a cryptographically secure token for message signing.
        /// Uses RandomNumberGenerator.GetBytes(32) for 256-bit security.
        /// Token is one-time use and passed via command-line args.
        /// </summary>
        /// <returns>Base64-encoded token (44 characters).</returns>
        public string GenerateToken()
        {
            // The token is used directly as the HMAC key. Both processes must hold the identical
            // Base64 string.
            byte[] tokenBytes = RandomNumberGenerator.GetBytes(TokenLength);
            return Convert.ToBase64String(tokenBytes);
        }

        /// <summary>
        /// Creates HMAC-SHA256 signature for message content.
        /// Signs Id|Timestamp|PayloadJson, not just raw payload,
        /// to prevent replay and layering attacks.
        /// </summary>
        /// <param name="payload">Message content to sign (composite: Id|Timestamp|PayloadJson).</param>
        /// <param name="token">Shared authentication token.</param>
        /// <returns>Base64-encoded signature (44 characters).</returns>
        /// <exception cref="ArgumentException">Payload or token is null or empty.</exception>
        public string SignMessage(string payload, string token)
        {
            // Empty content is rejected, so every signature covers at least some bytes.
            if (string.IsNullOrEmpty(payload))
                throw new ArgumentException("Payload cannot be null or empty", nameof(payload));

            if (string.IsNullOrEmpty(token))
                throw new ArgumentException("Token cannot be null or empty", nameof(token));

            // Throws FormatException for a token that is not Base64; VerifySignature turns that
            // into false.
            byte[] tokenBytes = Convert.FromBase64String(token);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);

            // A 32-byte key is within the SHA-256 block size of 64 bytes, so it is used as-is. The
            // output is 32 bytes, which encode to 44 Base64 characters.
            using var hmac = new HMACSHA256(tokenBytes);
            byte[] signature = hmac.ComputeHash(payloadBytes);
            return Convert.ToBase64String(signature);
        }

        /// <summary>
        /// Verifies message signature using constant-time comparison.
        /// Uses FixedTimeEquals to prevent timing attacks.
        /// Verifies against the composite signing content, not just payload.
        /// </summary>
        /// <param name="payload">Message content that was signed (composite: Id|Timestamp|PayloadJson).</param>
        /// <param name="signature">Signature to verify (Base64 string).</param>
        /// <param name="token">Shared authentication token.</param>
        /// <returns>True if signature is valid, false otherwise.</returns>
        public bool VerifySignature(string payload, string signature, string token)
        {
            // A missing signature fails without computing an HMAC.
            if (string.IsNullOrEmpty(signature))
                return false;

            // Any malformed input, such as bad Base64, an empty token or empty content, yields
            // false rather than an exception, so callers see only pass or fail.
            try
            {
                // The signature is recomputed from the received content. It must be byte-identical
                // to the sender's Id|Timestamp|PayloadJson string to match.
                string expectedSignature = SignMessage(payload, token);

                // Constant-time comparison prevents timing attacks
                return CryptographicOperations.FixedTimeEquals(
                    Convert.FromBase64String(signature),
                    Convert.FromBase64String(expectedSignature));
            }
            catch
            {
                // Invalid signature format or other errors
                return false;
            }
        }

        /// <summary>
        /// Validates that a token is present.
        /// Tokens are one-time use and shouldn't be reused.
        /// This validation is primarily for logging purposes.
        /// </summary>
        /// <param name="token">Token to validate (Base64 string).</param>
        /// <param name="maxAge">Maximum allowed token age.</param>
        /// <returns>True if token is not null or empty.</returns>
        public bool IsTokenValid(string token, TimeSpan maxAge)
        {
            // Token must be present
            if (string.IsNullOrEmpty(token))
                return false;

            // This is purely for logging - tokens are one-time use by design
            return true;
        }
    }
}
