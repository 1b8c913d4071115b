/*
 * Declares support, online and authentication flags, an async authenticate call, and StateChanged.
 */
using System;
using System.Threading.Tasks;

namespace ZalroRia.Support
{
  public interface ISupportSwitchService
  {
    bool IsSupported { get; }

    bool IsOnline { get; }

    bool IsAuthenticated { get; }

    Task<bool> AuthenticateAsync(string description);

    event EventHandler StateChanged;
  }
}
