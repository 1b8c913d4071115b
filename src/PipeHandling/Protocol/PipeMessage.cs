using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalroRia.PipeHandling.Configuration;
using ZalroRia.PipeHandling.Security;

namespace ZalroRia.PipeHandling.Protocol
{
    /// <summary>
    /// Typed pipe message with HMAC signature for authentication.
    /// Wire format: [4-byte length prefix][JSON payload]
    /// </summary>
    public sealed class PipeMessage<T>
    {
        /// <summary>
        /// Unique identifier for this message, used for replay protection and logging.
        /// Included in signing content to prevent replay attacks.
        /// </summary>
        public Guid MessageId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Timestamp when the message was created, used for age validation.
        /// Included in signing content to prevent replay attacks.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// HMAC-SHA256 signature of the composite content ({MessageId}|{Timestamp}|{PayloadJson}).
        /// </summary>
        public string? Signature { get; set; }

        /// <summary>
        /// Typed payload to be serialized into JSON format.
        /// </summary>
        public T? Payload { get; set; }

        /// <summary>
        /// Original serialized JSON of the payload before deserialization.
        /// Populated after FromBytes() call for signature verification.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string? OriginalPayloadJson { get; private set; }

        /// <summary>
        /// Gets the content that should be signed for this message.
        /// Uses composite content including Id, Timestamp, and Payload
        /// to prevent replay attacks and ensure message integrity.
        /// </summary>
        /// <param name="payloadJson">The JSON-serialized payload to include in signing content.</param>
        /// <returns>Composite string: "{MessageId}|{Timestamp:O}|{PayloadJson}"</returns>
        public string GetSigningContent(string payloadJson)
        {
            // The format must stay identical on both ends. The round-trip "O" timestamp and the
            // exact payload JSON text both feed the HMAC, so any change in formatting breaks
            // verification.
            return $"{MessageId}|{Timestamp:O}|{payloadJson}";
        }

        /// <summary>
        /// Serializes message to wire format: [4-byte length][JSON payload]
        /// </summary>
        public byte[] ToBytes()
        {
            // The envelope is serialized with MessageId, Timestamp, Signature and Payload;
            // OriginalPayloadJson is excluded by JsonIgnore.
            string jsonPayload = JsonSerializer.Serialize(this, new JsonSerializerOptions
            {
                WriteIndented = false
            });

            byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonPayload);
            // BitConverter uses machine byte order. Both ends run on the same machine, so they
            // agree on it.
            byte[] lengthBytes = BitConverter.GetBytes(jsonBytes.Length);

            // Example: 300 bytes of JSON give a 304-byte frame whose first 4 bytes encode 300.
            byte[] result = new byte[4 + jsonBytes.Length];
            Buffer.BlockCopy(lengthBytes, 0, result, 0, 4);
            Buffer.BlockCopy(jsonBytes, 0, result, 4, jsonBytes.Length);

            return result;
        }

        /// <summary>
        /// Deserializes message from wire format.
        /// </summary>
        public static PipeMessage<T> FromBytes(byte[] lengthPrefix, byte[] jsonBytes)
        {
            // Only the exact 4-byte prefix that ToBytes writes is accepted.
            if (lengthPrefix.Length != 4)
                throw new ArgumentException("Length prefix must be 4 bytes", nameof(lengthPrefix));

            // The prefix is checked again here so that FromBytes is also strict when it is called
            // outside ReceiveMessageAsync.
            int expectedLength = BitConverter.ToInt32(lengthPrefix, 0);
            if (jsonBytes.Length != expectedLength)
                throw new InvalidOperationException($"Expected {expectedLength} bytes, got {jsonBytes.Length}");

            // Invalid UTF-8 sequences become replacement characters rather than throwing. Such
            // changes then fail signature verification.
            string jsonPayload = Encoding.UTF8.GetString(jsonBytes);
            // Throws JsonException on malformed JSON. That exception is not an IOException, so it
            // is not retried.
            var deserialized = JsonSerializer.Deserialize<PipeMessage<T>>(jsonPayload);
            if (deserialized is null)
                throw new InvalidOperationException("Failed to deserialize pipe message: result was null");

            // Capture original JSON payload for signature verification
            using var doc = JsonDocument.Parse(jsonPayload);
            // The raw Payload text is kept because re-serializing the typed object might not
            // reproduce the sender's bytes, and the HMAC covers the exact text.
            if (doc.RootElement.TryGetProperty("Payload", out var payloadElement))
                deserialized.OriginalPayloadJson = payloadElement.GetRawText();

            return deserialized;
        }
    }

    /// <summary>
    /// Helper class for common message send/receive operations.
    /// </summary>
    public static class PipeMessageHelper
    {
        /// <summary>
        /// Sends a typed message on the stream with per-operation timeout.
        /// Signs Id|Timestamp|PayloadJson.
        /// </summary>
        public static async Task SendMessageAsync<T>(
            PipeStream pipeStream,
            T payload,
            string authToken,
            IPipeAuthenticationService authService,
            NamedPipeOptions options,
            CancellationToken cancellationToken)
        {
            // The timeout starts at this point and bounds serializing, writing and flushing.
            using var operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            operationCts.CancelAfter(options.OperationTimeout);

            // The MessageId is the new Guid from the initializer. The Timestamp is set again here,
            // and it is this value that is signed.
            var message = new PipeMessage<T>
            {
                Payload = payload,
                Timestamp = DateTime.UtcNow
            };

            // Serialize payload to get its JSON representation
            string payloadJson = JsonSerializer.Serialize(payload);

            // Create composite signing content: Id|Timestamp|PayloadJson
            string contentToSign = message.GetSigningContent(payloadJson);
            // The same serializer defaults must produce both payloadJson here and the Payload text
            // inside ToBytes, or the receiver's raw text will not match what was signed.
            message.Signature = authService.SignMessage(contentToSign, authToken);

            // The frame is sent in a single write, so a reader sees the prefix and the body in
            // order.
            byte[] messageBytes = message.ToBytes();
            // If the timeout fires during the write or flush, OperationCanceledException
            // propagates; that is not treated as a retryable IOException.
            await pipeStream.WriteAsync(messageBytes, operationCts.Token).ConfigureAwait(false);
            await pipeStream.FlushAsync(operationCts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Receives a typed message from the stream with per-operation timeout.
        /// Verifies signature against composite content (Id|Timestamp|PayloadJson).
        /// </summary>
        public static async Task<PipeMessage<T>> ReceiveMessageAsync<T>(
            PipeStream pipeStream,
            string authToken,
            IPipeAuthenticationService authService,
            NamedPipeOptions options,
            CancellationToken cancellationToken)
        {
            // One OperationTimeout covers the whole message: the prefix, the body and the checks.
            using var operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            operationCts.CancelAfter(options.OperationTimeout);

            // Read length prefix
            byte[] lengthBuffer = new byte[4];
            // A single read is expected to return all 4 prefix bytes. A count of 0 means the peer
            // closed before sending, which gives the retryable "Failed to read" error.
            int lengthBytesRead = await pipeStream.ReadAsync(lengthBuffer, operationCts.Token).ConfigureAwait(false);
            if (lengthBytesRead != 4)
                throw new IOException("Failed to read message length prefix");

            // The size is validated before allocation, so a corrupt or hostile prefix cannot cause
            // a buffer of up to 2 GB to be allocated.
            int messageLength = BitConverter.ToInt32(lengthBuffer, 0);
            // Zero and negative lengths are rejected, as is anything over MaxMessageSize (1 MB for
            // the wizard defaults).
            if (messageLength <= 0 || messageLength > options.MaxMessageSize)
                throw new InvalidOperationException($"Invalid message length: {messageLength}");

            // Read full message
            byte[] messageBuffer = new byte[messageLength];
            // Pipe reads can return fewer bytes than requested, so the body is read in a loop
            // until it is complete.
            int totalRead = 0;
            while (totalRead < messageLength)
            {
                // Each read asks only for the bytes still missing, so bytes belonging to a
                // following message are never consumed.
                int remaining = messageLength - totalRead;
                int read = await pipeStream.ReadAsync(
                    messageBuffer.AsMemory(totalRead, remaining),
                    operationCts.Token).ConfigureAwait(false);

                // A zero-byte read means the peer closed mid-message. The message text matches
                // "end of stream" in IsRetryableError.
                if (read == 0)
                    throw new IOException("Unexpected end of stream");

                // The loop ends once totalRead equals messageLength exactly.
                totalRead += read;
            }

            // Deserialize message envelope
            var messageResult = PipeMessage<T>.FromBytes(lengthBuffer, messageBuffer);

            // Validate timestamp (no future timestamps, no older than max age)
            var age = DateTime.UtcNow - messageResult.Timestamp;
            // The timestamp is checked before the signature. With the wizard defaults, anything
            // older than 10 minutes, or dated even slightly in the future, is rejected.
            if (age > options.MaxMessageAge || age < TimeSpan.Zero)
            {
                // This is not an IOException, so an age failure ends the exchange without a retry.
                throw new UnauthorizedAccessException(
                    $"Message timestamp invalid (age: {age.TotalSeconds:F1}s)");
            }

            // Verify signature against composite content
            string contentToVerify = messageResult.GetSigningContent(messageResult.OriginalPayloadJson!);
            // If the body had no Payload property, the content is built without the original JSON
            // and verification fails.
            if (!authService.VerifySignature(contentToVerify, messageResult.Signature!, authToken))
                throw new UnauthorizedAccessException("Message signature validation failed");

            return messageResult;
        }
    }
}
