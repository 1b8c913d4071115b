namespace ZalroRia.Utils
{
    /// <summary>
    /// Details captured from HTTP/response failures for API update queries.
    /// </summary>
    public sealed class ApiFailureInfo
    {
        /// <summary>
        /// ErrorType holds one of these strings, so callers compare it against these constants.
        /// </summary>
        public const string QuotaExceeded = "QuotaExceeded";
        public const string ServerError = "ServerError";
        public const string ClientError = "ClientError";
        public const string Timeout = "Timeout";
        public const string Network = "Network";
        public const string Unexpected = "Unexpected";

        /// <summary>
        /// All properties are init-only, so the values are fixed once the instance is built.
        /// </summary>
        public string? Url { get; init; }
        public int? StatusCode { get; init; }
        /// <summary>One of the <c>ApiFailureInfo.*</c> constants, or Unexpected.</summary>
        public string? ErrorType { get; init; }
        /// <summary>Body when API returns JSON with Error...</summary>
        public string? Body { get; init; }
    }
}
