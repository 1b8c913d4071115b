/*
 * Contract for one HTTP exchange: build a request, then turn the response into a typed result,
 * with certificate and timeout settings.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.Interfaces
{
    public interface IApiCommand<TResponse>
    {
        HttpRequestMessage BuildRequest();
        Task<TResponse> ProcessResponseAsync(HttpResponseMessage response);
        bool ValidateCertificate { get; }
        /// <summary>
        /// Defaults to null for implementers that declare no timeout of their own.
        /// </summary>
        System.TimeSpan? Timeout { get => null; }
    }
}
