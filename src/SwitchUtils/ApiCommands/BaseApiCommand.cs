/*
 * Shared base for device API commands. It stores the address, protocol and optional token, and
 * builds each request URL from them. It also attaches the token header and deserializes JSON array
 * bodies. Subclasses supply BuildRequest and ProcessResponseAsync, usually by calling
 * CreateRequest and DeserializeResponseAsync.
 */
using ZalroRia.SwitchUtils.Interfaces;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    public abstract class BaseApiCommand<TResponse> : IApiCommand<TResponse>
    {
        protected BaseApiCommand(string ipAddress, string protocol, string? token = null)
        {
            IpAddress = ipAddress ?? throw new ArgumentNullException(nameof(ipAddress));
            Protocol = protocol ?? throw new ArgumentNullException(nameof(protocol));
            Token = token;
        }

        public string IpAddress { get; }
        public string Protocol { get; }
        public string? Token { get; }
        public bool ValidateCertificate => !Protocol.Equals("https-relaxed", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Null means no per-command timeout; subclasses may override it to set one.
        /// </summary>
        public virtual TimeSpan? Timeout => null;

        public abstract HttpRequestMessage BuildRequest();
        public abstract Task<TResponse> ProcessResponseAsync(HttpResponseMessage response);

        protected string GetScheme() => Protocol.Equals("https-relaxed", StringComparison.OrdinalIgnoreCase)
            ? "https"
            : Protocol;

        protected HttpRequestMessage CreateRequest(HttpMethod method, string relativePath)
        {
            var requestUrl = $"{GetScheme()}://{IpAddress}{relativePath}";
            var request = new HttpRequestMessage(method, requestUrl);

            // Commands built without a token send no Authorization header; otherwise the header
            // reads "Token <value>".
            if (!string.IsNullOrEmpty(Token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Token", Token);
            }

            return request;
        }

        protected async Task<T[]> DeserializeResponseAsync<T>(HttpResponseMessage response)
        {
            var content = await response.Content.ReadAsStringAsync();
            // Expects a JSON array body; an object body makes Json.NET throw.
            T[]? result = JsonConvert.DeserializeObject<T[]>(content);
            return result!;
        }
    }
}
