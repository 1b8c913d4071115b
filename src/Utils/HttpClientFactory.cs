using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ZalroRia.Utils
{
    /// <summary>
    /// Provides factory methods for creating configured <see cref="HttpClient"/> instances.
    /// </summary>
    public sealed class HttpClientFactory
    {
        /// <summary>
        /// This bounds only the TCP connect. The request timeout is infinite so long downloads are
        /// not cut off, which means stopping a stalled transfer requires a cancellation token.
        /// </summary>
        private static readonly TimeSpan DefaultConnectionTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan DefaultRequestTimeout = Timeout.InfiniteTimeSpan; // Infinite for file downloads

        /// <summary>
        /// Both clients are built once and the same instances are handed out on every call, so
        /// callers must not dispose them.
        /// </summary>
        private readonly HttpClient _httpClientWithValidation;
        private readonly HttpClient _httpClientNoValidation;

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpClientFactory"/> class.
        /// </summary>
        public HttpClientFactory()
            : this(CreateClient(validateCertificate: true), CreateClient(validateCertificate: false))
        {
        }

        /// <summary>
        /// Internal constructor for testability — accepts pre-built clients.
        /// </summary>
        internal HttpClientFactory(HttpClient validated, HttpClient relaxed)
        {
            _httpClientWithValidation = validated ?? throw new ArgumentNullException(nameof(validated));
            _httpClientNoValidation = relaxed ?? throw new ArgumentNullException(nameof(relaxed));
        }

        /// <summary>
        /// Gets an HTTP client with or without SSL/TLS certificate validation.
        /// </summary>
        /// <param name="validateCertificate">
        /// <c>true</c> for client with certificate validation;
        /// <c>false</c> for client that skips certificate validation.
        /// </param>
        /// <returns>A configured HTTP client instance.</returns>
        public HttpClient GetHttpClient(bool validateCertificate)
        {
            // Repeated calls return the same HttpClient, and its connection pool is shared by all
            // callers.
            return validateCertificate ? _httpClientWithValidation : _httpClientNoValidation;
        }

        /// <summary>
        /// Creates a new <see cref="HttpClient"/> with the specified certificate‑validation setting.
        /// </summary>
        /// <remarks>
        /// The handler is configured with sane connection‑pool timeouts (2 min lifetime, 60 s idle) and a
        /// connection timeout of 10 s. When <paramref name="validateCertificate"/> is <c>false</c>, a
        /// custom <see cref="RemoteCertificateValidationCallback"/> is injected to always return <c>true</c>.
        /// </remarks>
        private static HttpClient CreateClient(bool validateCertificate)
        {
            // A 2-minute lifetime forces pooled connections to reconnect, so DNS changes are
            // picked up. Connections idle for 60 seconds are closed.
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
                ConnectTimeout = DefaultConnectionTimeout
            };

            if (!validateCertificate)
            {
                // On this client every server certificate is accepted. The validating client keeps
                // the handler's default SslOptions.
                handler.SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (_, __, ___, ____) => true
                };
            }

            // The HttpClient owns the handler, and disposing the client disposes it.
            return new HttpClient(handler)
            {
                Timeout = DefaultRequestTimeout
            };
        }
    }
}
