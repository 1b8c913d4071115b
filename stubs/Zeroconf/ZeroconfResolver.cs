// Stand-in for the Zeroconf mDNS library (namespace Zeroconf): the members the app calls.
// The discovery itself is real: it hands the mDNS work on to Makaretu.Dns.Multicast.
using System.Net.NetworkInformation;
using Makaretu.Dns;

namespace Zeroconf
{
    /// <summary>A service instance that answered an mDNS query.</summary>
    public interface IZeroconfHost
    {
        /// <summary>The instance name taken from the PTR answer; never null.</summary>
        string DisplayName { get; }

        /// <summary>The addresses from the A records that came with the answer.</summary>
        IReadOnlyList<string> IPAddresses { get; }
    }

    public static class ZeroconfResolver
    {
        /// <summary>
        /// Sends a PTR query for each protocol (service name) and collects the instances that answer
        /// within scanTime. A pass that finds nothing is repeated up to retries times, retryDelayMilliseconds
        /// apart. The callback fires for each host as it is found. Null interfaces means every interface.
        /// </summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(
            IEnumerable<string> protocols,
            TimeSpan scanTime,
            int retries = 2,
            int retryDelayMilliseconds = 2000,
            Action<IZeroconfHost>? callback = null,
            CancellationToken cancellationToken = default,
            NetworkInterface[]? netInterfacesToSendRequestOn = null)
        {
            var services = protocols.Select(p => new DomainName(p)).ToList();
            var hosts = new Dictionary<string, ZeroconfHost>(StringComparer.OrdinalIgnoreCase);

            for (int pass = 0; pass <= retries; pass++)
            {
                if (pass > 0)
                    await Task.Delay(retryDelayMilliseconds, cancellationToken).ConfigureAwait(false);

                using var mdns = netInterfacesToSendRequestOn == null
                    ? new MulticastService()
                    : new MulticastService(all => all.Where(n => netInterfacesToSendRequestOn.Any(w => w.Id == n.Id)));
                mdns.AnswerReceived += (_, e) =>
                {
                    foreach (var host in ReadHosts(e.Message, services))
                    {
                        bool isNew;
                        lock (hosts)
                        {
                            isNew = !hosts.TryGetValue(host.DisplayName, out var known);
                            if (isNew)
                                hosts[host.DisplayName] = host;
                            else
                                known!.AddAddresses(host.IPAddresses);
                        }
                        if (isNew)
                            callback?.Invoke(host);
                    }
                };
                mdns.Start();
                foreach (var service in services)
                    mdns.SendQuery(service, type: DnsType.PTR);

                await Task.Delay(scanTime, cancellationToken).ConfigureAwait(false);
                mdns.Stop();

                lock (hosts)
                {
                    if (hosts.Count > 0)
                        return hosts.Values.ToList();
                }
            }
            return Array.Empty<IZeroconfHost>();
        }

        /// <summary>The instances a message names for the services, with the A record addresses of their targets.</summary>
        internal static IEnumerable<ZeroconfHost> ReadHosts(Message message, IReadOnlyList<DomainName> services)
        {
            var records = message.Answers.Concat(message.AdditionalRecords).ToList();
            foreach (var ptr in records.OfType<PTRRecord>().Where(p => services.Contains(p.Name)))
            {
                var targets = records.OfType<SRVRecord>().Where(s => s.Name == ptr.DomainName).Select(s => s.Target).ToList();
                var addresses = records.OfType<ARecord>()
                    .Where(a => targets.Count == 0 || targets.Contains(a.Name))
                    .Select(a => a.Address.ToString());
                var host = new ZeroconfHost(ptr.DomainName.Labels[0]);
                host.AddAddresses(addresses);
                yield return host;
            }
        }

        internal sealed class ZeroconfHost : IZeroconfHost
        {
            private readonly List<string> _addresses = new();

            public ZeroconfHost(string displayName) => DisplayName = displayName;

            public string DisplayName { get; }

            public IReadOnlyList<string> IPAddresses => _addresses;

            public void AddAddresses(IEnumerable<string> addresses) =>
                _addresses.AddRange(addresses.Where(a => !_addresses.Contains(a)).ToList());
        }
    }
}
