/*
 * Declares one async call taking a TRequest-to-TResponse handler, an auth token and cancellation,
 * and returning a TRequest.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.PipeHandling.Client
{
  public interface INamedPipeClient<TRequest, TResponse> : IDisposable
  {
    Task<TRequest> ReceiveRequestAndSendResponseAsync(
        Func<TRequest, TResponse> requestHandler, string authToken,
        CancellationToken cancellationToken);
  }
}
