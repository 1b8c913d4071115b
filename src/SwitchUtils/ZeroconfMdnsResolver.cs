/*
 * Adapts the static ZeroconfResolver.ResolveAsync call to the IMdnsResolver interface, so
 * discovery can go through a replaceable instance. Every argument, including the defaults of 2
 * retries and a 2000 ms retry delay, is passed straight to the library unchanged.
 */
using ZalroRia.SwitchUtils.Interfaces;
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Zeroconf;

namespace ZalroRia.SwitchUtils
{
    public class ZeroconfMdnsResolver : IMdnsResolver
    {
        public Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(
            IEnumerable<string> protocols,
            TimeSpan scanTime,
            int retries = 2,
            int retryDelayMilliseconds = 2000,
            Action<IZeroconfHost>? callback = null,
            CancellationToken cancellationToken = default(CancellationToken),
            NetworkInterface[]? netInterfacesToSendRequestOn = null
        )
        {
            // Returns the library's task directly without awaiting it, so its exceptions and
            // cancellation reach the caller unchanged.
            return ZeroconfResolver.ResolveAsync(
                protocols,
                scanTime,
                retries,
                retryDelayMilliseconds,
                callback,
                cancellationToken,
                netInterfacesToSendRequestOn
            );
        }
    }
}
