/*
 * Declares an mDNS lookup that returns Zeroconf hosts for the given protocols over a scan time.
 * Retries default to 2 and the retry delay to 2000 ms, with an optional per-host callback,
 * cancellation and network interfaces.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Zeroconf;

namespace ZalroRia.SwitchUtils.Interfaces
{
  public interface IMdnsResolver
  {
    Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(
        IEnumerable<string> protocols,
        TimeSpan scanTime,
        int retries = 2,
        int retryDelayMilliseconds = 2000,
        Action<IZeroconfHost> callback = null,
        CancellationToken cancellationToken = default,
        NetworkInterface[] netInterfacesToSendRequestOn = null);
  }
}
