/*
 * Declares sending a TRequest with an auth token and awaiting a TResponse, plus recreating the
 * pipe, its NamedPipeServerStream and connection state.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.PipeHandling.Server
{
  public interface INamedPipeServer<TRequest, TResponse> : IDisposable
  {
    Task<TResponse> SendRequestAndReceiveResponseAsync(
        TRequest request, string authToken,
        CancellationToken cancellationToken);

    void RecreatePipe();

    NamedPipeServerStream PipeStream { get; }

    bool IsConnected { get; }
  }
}
