using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using System.Net.Sockets;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using ZalroRia.DependencyInjection;

namespace ZalroRia.Utils
{
    /// <summary>
    /// Provides utility methods for network-related operations.
    /// </summary>
    internal class NetworkUtils
    {
        private static readonly Translations translation = AppInfo.Translation;

        public static bool IsInternetAvailable => ServiceProviderBuilder.ServiceProvider.GetRequiredService<INetworkConnectivityService>().IsInternetAvailable;

        /// <summary>
        /// Opens the specified URL in the default browser.
        /// </summary>
        /// <param name="url">The URL to open.</param>
        public static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute makes Windows open the URL with its registered handler, normally
                // the default browser; the Process object is disposed right after, without waiting
                // for the browser.
                using (Process process = new())
                {
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.FileName = url;
                    process.Start();
                }
            }
            catch (Exception ex)
            {
                UIManager.MessageBox("Error opening URL: " + ex.Message, translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
            }
        }

        public static async Task<bool> CheckForConnectionWithPingAsync(string host, int timeout = 1000)
        {
            try
            {
                using Ping myPing = new();
                var buffer = new byte[32];
                var pingOptions = new PingOptions();

                // Any status other than Success, such as TimedOut after `timeout` milliseconds,
                // yields false.
                var reply = await myPing.SendPingAsync(host, timeout, buffer, pingOptions);
                return reply.Status == IPStatus.Success;
            }
            // Raised under race conditions.
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (PingException)
            {
                return false;
            }
            catch (Exception)
            {
                // Every failure maps to false, so callers cannot tell an unreachable host from a
                // bad host name.
                return false;
            }
        }

        /// <summary>
        /// Checks if two IPv4 addresses are in the same subnet, given a subnet mask.
        /// </summary>
        public static bool TryAreOnSameSubnet(string ip1, string ip2, string mask, out bool same)
        {
            same = false;
            if (!IPAddress.TryParse(ip1, out var a)) return false;
            if (!IPAddress.TryParse(ip2, out var b)) return false;
            if (!IPAddress.TryParse(mask, out var m)) return false;
            same = AreOnSameSubnet(a, b, m);
            return true;
        }

        // Overload using IPAddress instances
        public static bool AreOnSameSubnet(System.Net.IPAddress a, System.Net.IPAddress b, System.Net.IPAddress mask)
        {
            // Only IPv4 is supported; a null address or mask, or any IPv6 operand, returns false
            // instead of throwing.
            if (a?.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                b?.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                mask?.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return false;

            byte[] ab = a.GetAddressBytes();
            byte[] bb = b.GetAddressBytes();
            byte[] mb = mask.GetAddressBytes();

            for (int i = 0; i < 4; i++)
            {
                if ((ab[i] & mb[i]) != (bb[i] & mb[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Gets the local IP address of the interface that Windows would use to reach the target IP.
        /// </summary>
        public static bool TryGetRouteLocalAddress(IPAddress targetIp, out IPAddress localIp)
        {
            localIp = null;
            try
            {
                using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Connecting a UDP socket sends no packet; it only makes the OS pick a route,
                // which fills LocalEndPoint with the source address. The port value does not
                // affect route selection.
                sock.Connect(new IPEndPoint(targetIp, 65530));
                localIp = (sock.LocalEndPoint as IPEndPoint).Address;
                return localIp != null;
            }
            catch
            {
                // Any failure, including a null targetIp or no route to the target, yields false
                // with localIp left null.
                return false;
            }
        }

        /// <summary>
        /// Gets the subnet mask of the interface with the specified local IP address.
        /// </summary>
        public static bool TryGetSubnetMask(IPAddress localIp, out IPAddress mask)
        {
            mask = null;
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork &&
                            ua.Address.Equals(localIp))
                        {
                            // The first IPv4 match on any interface decides the result, even if
                            // its mask is null.
                            mask = ua.IPv4Mask;
                            return mask != null;
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the IPv4 address and subnet mask of the network interface with the specified name.
        /// </summary>
        public static bool TryGetInterfaceIpByName(string nicName, out IPAddress localIp, out IPAddress mask)
        {
            localIp = null;
            mask = null;

            // Checked here as well as in GetNetworkInterfaceByName so the blank-name case is
            // logged.
            if (string.IsNullOrWhiteSpace(nicName))
            {
                Log.Debug("NIC name is null or empty.");
                return false;
            }
            try
            {
                var adapter = GetNetworkInterfaceByName(nicName);
                if (adapter == null)
                    return false;

                Log.Debug("Found adapter: " + adapter.Name);

                var ipProps = adapter.GetIPProperties();
                foreach (var ui in ipProps.UnicastAddresses)
                {
                    // Returns the first IPv4 address in the OS's order, which may be an APIPA
                    // (169.254.x.x) address; ProbeInternalNic skips those.
                    if (ui.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        localIp = ui.Address;
                        mask = ui.IPv4Mask;
                        Log.Debug($"  IPv4: {localIp}/{mask}");
                        return true;
                    }
                }
                Log.Debug("Adapter " + nicName + " has no IPv4 address");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("Error locating interface by name: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the first <see cref="NetworkInterface"/> whose name matches <paramref name="nicName"/>
        /// and that is Up and of Ethernet type. Returns null if nicName is null/empty, no interface
        /// with that name exists, or the named interface is not usable; the reason is logged.
        /// </summary>
        public static NetworkInterface GetNetworkInterfaceByName(string nicName)
        {
            if (string.IsNullOrWhiteSpace(nicName))
                return null;

            try
            {
                var adapters = NetworkInterface.GetAllNetworkInterfaces();
                NetworkInterface byName = null;

                foreach (var adapter in adapters)
                {
                    if (!adapter.Name.Equals(nicName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    byName = adapter;
                    // Name matching ignores case; an adapter with the right name that is not Up
                    // Ethernet is remembered only for the log message.
                    if (adapter.OperationalStatus == OperationalStatus.Up &&
                        adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        Log.Debug("Found NetworkInterface by name: " + adapter.Name);
                        return adapter;
                    }
                }

                if (byName != null)
                {
                    Log.Debug($"NetworkInterface '{nicName}' exists but is not usable right now " +
                              $"(requires OperationalStatus=Up and Type=Ethernet). " +
                              $"Status={byName.OperationalStatus}, Type={byName.NetworkInterfaceType}.");
                }
                else
                {
                    Log.Debug($"No NetworkInterface is named '{nicName}'. " +
                              $"Present adapters: [{string.Join(", ", adapters.Select(ni => ni.Name))}].");
                }

                return null;
            }
            catch (Exception ex)
            {
                Log.Error("Error getting NetworkInterface by name: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Probes the internal NIC for readiness (exists, Up, Ethernet type, not APIPA).
        /// Returns the status and out-params only when status is Ready.
        /// </summary>
        /// <param name="nicName">The name of the internal NIC to probe.</param>
        /// <param name="ip">Set to the first non-APIPA IPv4 address if status is Ready; otherwise null.</param>
        /// <param name="mask">Set to the subnet mask of the first non-APIPA IPv4 address if status is Ready; otherwise null.</param>
        /// <returns>NotFound, Down, NoIPv4, or Ready. Only Ready populates the out-params.</returns>
        public static InternalNicStatus ProbeInternalNic(string nicName, out IPAddress ip, out IPAddress mask)
        {
            ip = null;
            mask = null;

            if (string.IsNullOrWhiteSpace(nicName))
                return InternalNicStatus.NotFound;

            try
            {
                // Only Ethernet adapters count here, so a wireless adapter with the configured
                // name is reported as NotFound, not Down.
                var adapter = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.Name.Equals(nicName, StringComparison.OrdinalIgnoreCase) &&
                                         n.NetworkInterfaceType == NetworkInterfaceType.Ethernet);

                if (adapter is null)
                    return InternalNicStatus.NotFound;

                if (adapter.OperationalStatus != OperationalStatus.Up)
                    return InternalNicStatus.Down;

                foreach (var ua in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address is not { AddressFamily: AddressFamily.InterNetwork }) continue;

                    var b = ua.Address.GetAddressBytes();
                    // 169.254.x.x is self-assigned when DHCP fails and cannot reach a camera on a
                    // configured subnet, so such an adapter ends up NoIPv4.
                    if (b[0] == 169 && b[1] == 254) continue; // skip APIPA (169.254.*)

                    if (ua.IPv4Mask is null) continue;

                    ip = ua.Address;
                    mask = ua.IPv4Mask;
                    return InternalNicStatus.Ready;
                }

                return InternalNicStatus.NoIPv4;
            }
            catch
            {
                // An enumeration failure is reported as NotFound, so ResolveSubnetContext moves on
                // to the route lookup.
                return InternalNicStatus.NotFound;
            }
        }

        public enum InternalNicStatus
        {
            NotFound,
            Down,
            NoIPv4,
            Ready,
            /// <summary>The adapter under the internal name is not the model's switch card.</summary>
            CardMismatch,
            /// <summary>The adapter's card could not be identified.</summary>
            CardUnreadable
        }

        public enum SubnetContextSource
        {
            None,        // no usable context found
            InternalNic, // internal NIC was Up and had an IPv4
            Route,       // OS UDP-connect trick gave a local IP to the target IP
            NicScan      // scanned the interface list and found an IPv4 that shares the target's subnet
        }

        /// <summary>
        /// Resolves a usable localIp + subnetMask for binding a UDP search socket
        /// toward targetIp. Tries, in order:
        ///   1. The named internal NIC. If it is Ready, it is returned outright; if it
        ///      exists but is Down or has no usable IPv4, (None, null, null) is returned.
        ///   2. OS route lookup (local IP the OS uses to reach targetIp) + its subnet mask.
        ///   3. First Up/Ethernet IPv4 NIC that shares a subnet with targetIp
        ///      (AreOnSameSubnet), else first Up/Ethernet IPv4 NIC.
        /// Returns (None, null, null) if nothing usable was found.
        /// </summary>
        public static (IPAddress localIp, IPAddress subnetMask, SubnetContextSource source) ResolveSubnetContext(
            string internalNicName,
            IPAddress targetIp)
        {
            // 1. Internal NIC — return outright if Ready
            var status = ProbeInternalNic(internalNicName, out var nicIp, out var nicMask);
            switch (status)
            {
                case InternalNicStatus.Ready:
                    return (nicIp, nicMask, SubnetContextSource.InternalNic);
                case InternalNicStatus.Down:
                case InternalNicStatus.NoIPv4:
                    // A configured internal NIC that exists but is unusable stops the search, so
                    // no other adapter is picked in its place.
                    return (null, null, SubnetContextSource.None);
            }

            // 2. OS route lookup
            if (TryGetRouteLocalAddress(targetIp, out var routeIp) &&
                TryGetSubnetMask(routeIp, out var routeMask))
            {
                return (routeIp, routeMask, SubnetContextSource.Route);
            }

            // 3. NIC scan
            var (scanIp, scanMask) = GetFirstUsableNicContext(targetIp);
            // A null here means no Up Ethernet adapter has a non-APIPA IPv4 address with a mask.
            if (scanIp == null)
                return (null, null, SubnetContextSource.None); // no usable context found

            return (scanIp, scanMask, SubnetContextSource.NicScan);
        }

        /// <summary>
        /// Single pass over Up/Ethernet NICs. Returns the first IPv4 address that
        /// shares a subnet with <paramref name="targetIp"/>. If no NIC shares a
        /// subnet, returns the first Up/Ethernet IPv4 NIC as a fallback so a caller
        /// still gets a usable context.
        /// </summary>
        internal static (IPAddress ip, IPAddress mask) GetFirstUsableNicContext(IPAddress targetIp)
        {
            IPAddress firstFallbackIp = null, firstFallbackMask = null;
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up ||
                        nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet)
                        continue;

                    foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask is null)
                            continue;

                        // Skip APIPA (169.254.*) — not a real usable address.
                        var b = ua.Address.GetAddressBytes();
                        if (b[0] == 169 && b[1] == 254)
                            continue;

                        // The first usable address is kept as the fallback even if a later adapter
                        // shares the target's subnet.
                        if (firstFallbackIp == null)
                        {
                            firstFallbackIp = ua.Address;
                            firstFallbackMask = ua.IPv4Mask;
                        }

                        // A null targetIp is not IPv4, so AreOnSameSubnet returns false and the
                        // scan returns the fallback.
                        if (AreOnSameSubnet(ua.Address, targetIp, ua.IPv4Mask))
                            return (ua.Address, ua.IPv4Mask);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("NIC scan for subnet context failed: " + ex.Message);
            }

            return (firstFallbackIp, firstFallbackMask);
        }
    }
}
