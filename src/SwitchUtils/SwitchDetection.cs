using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using ZalroRia.DataModels;
using ZalroRia.Telemetry;
using ZalroRia.SwitchUtils.Interfaces;
using ZalroRia.Utils;
using Zeroconf;

namespace ZalroRia.SwitchUtils;

/// <summary>
/// Discovers switch candidates on the internal uplink via mDNS (Telvonex service type <c>_Telvonex._tcp.local.</c>),
/// keeping devices whose mDNS service name contains <c>Telvonex S22</c>, then applying optional MAC filtering
/// when <see cref="NvrModel.SupportMacFiltering"/> is true.
/// </summary>
public class SwitchDetection
{
    private readonly ITelemetryService _telemetry;
    private readonly IMdnsResolver _mdnsResolver;

    /// <summary>Process timeout in milliseconds for the <c>arp.exe</c> subprocess (set to 5 seconds).</summary>
    private const int ArpTimeoutMs = 5000;

    public SwitchDetection(ITelemetryService telemetry, IMdnsResolver mdnsResolver)
    {
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _mdnsResolver = mdnsResolver ?? throw new ArgumentNullException(nameof(mdnsResolver));
    }

    /// <summary>
    /// Discovers and returns candidate switch IP addresses via mDNS. The <c>ipAddress</c>
    /// parameter is unused because discovery is mDNS-based (<c>_Telvonex._tcp.local.</c> on the internal switch interface).
    /// </summary>
    public async Task<string[]> DiscoverCandidatesAsync(string? ipAddress, CancellationToken ct)
    {
        return await GetSwitchIpViaMdnsAsync(ct);
    }

    /// <summary>
    /// mDNS (<c>_Telvonex._tcp.local.</c>) discovery on the internal switch NIC, followed by optional MAC filtering.
    /// </summary>
    internal async Task<string[]> GetSwitchIpViaMdnsAsync(CancellationToken ct)
    {
        var mdnsHosts = await QueryMdnsHostsAsync(ct);
        // An empty result here covers cancellation, socket aborts and resolver failures alike,
        // since QueryMdnsHostsAsync turns each of them into an empty list.
        if (mdnsHosts.Count == 0)
        {
            Log.Debug("No Zeroconf hosts found on internal switch interface.");
            return Array.Empty<string>();
        }

        // Zeroconf exposes displayName (e.g. {guid}.Telvonex S22 DOME Camera._Telvonex._tcp.local.).
        string[] positiveDiscoveryMatches = mdnsHosts
            .Where(h => h.DisplayName.Contains("Telvonex S22",
                StringComparison.OrdinalIgnoreCase))
            .SelectMany(h => h.IPAddresses)
            .Where(IsIPv4)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (positiveDiscoveryMatches.Length == 0)
        {
            Log.Debug("No IPv4 addresses from Zeroconf hosts.");
            return Array.Empty<string>();
        }

        // Without MAC filtering every IPv4 address from an S22 host is returned, so the caller may
        // get several candidates to choose from.
        if (!NvrModel.SupportMacFiltering)
        {
            return positiveDiscoveryMatches;
        }

        var macFromOemString = SystemInfoUtils.ExtractMacAddressFromOemStrings();
        // A missing firmware MAC does not block discovery: the unfiltered list is returned and
        // telemetry records how many switches were found.
        if (string.IsNullOrWhiteSpace(macFromOemString))
        {
            var macMissingTelemetry = _telemetry.CreateTelemetryRecord(
                TelemetryCategory.SwitchDetection,
                "MacFilterFailed",
                new TelemetryProperties()
                {
                    { TelemetryProperty.BuiltInMacMissing, "Return number of detected switches: " + positiveDiscoveryMatches.Length }
                });
            _telemetry.SetTelemetryRecord(macMissingTelemetry);
            Log.Error("Built-in switch MAC not found; skipping MAC filter (Gen2 fallback).");
            return positiveDiscoveryMatches;
        }

        var filteredIps = await FilterIpsWithConditionalMacAsync(positiveDiscoveryMatches, macFromOemString, ct);

        // An empty filtered result is returned as-is and is never replaced by the unfiltered list,
        // so the caller sees no switch.
        if (filteredIps.Length == 0)
        {
            var noMacFilterMatchTelemetry = _telemetry.CreateTelemetryRecord(
                TelemetryCategory.SwitchDetection,
                "MacFilterFailed",
                new TelemetryProperties()
                {
                    { TelemetryProperty.NoMacFilterMatch, "All candidate IPs excluded by MAC filter" }
                });
            _telemetry.SetTelemetryRecord(noMacFilterMatchTelemetry);
            Log.Info("All candidate IPs excluded by MAC filter.");
        }

        return filteredIps.ToArray();
    }

    /// <summary>Diagnostic string for one Zeroconf host (logging only).</summary>
    private static string DescribeHost(IZeroconfHost host)
    {
        return $"Name={host.DisplayName ?? "(null)"}; IPs={string.Join("|", host.IPAddresses ?? Array.Empty<string>())}";
    }

    /// <summary>
    /// Resolves mDNS records for <c>_Telvonex._tcp.local.</c> on the internal switch <see cref="NetworkInterface"/>;
    /// falls back to an all-interface scan when the interface is not found by name.
    /// </summary>
    /// <returns>Resolved hosts (possibly empty).</returns>
    internal async Task<IReadOnlyList<IZeroconfHost>> QueryMdnsHostsAsync(CancellationToken ct)
    {
        try
        {
            var nicStatus = NetworkUtils.ProbeInternalNic("Internal Switch Uplink",
                out var expectedLocalIp, out var interfaceMask);
            var targetInterface = GetInternalSwitchNetworkInterface();

            // CardMismatch and CardUnreadable always skip the round. A Ready probe without a
            // resolvable interface also skips it, so the all-interface fallback below runs only
            // for the other probe states.
            if (ShouldSkipDiscoveryRound(nicStatus, targetInterface != null))
            {
                Log.Info("Internal switch interface 'Internal Switch Uplink' cannot be searched " +
                         $"(probe status {nicStatus}, lookup {(targetInterface != null ? "resolved it" : "returned nothing")}); " +
                         "skipping this discovery round instead of searching all interfaces.");
                return Array.Empty<IZeroconfHost>();
            }

            // At this point the probe status allows a broader search, so telemetry records the
            // missing name before the query widens to every interface.
            if (targetInterface == null)
            {
                var nicNotFoundTelemetry = _telemetry.CreateTelemetryRecord(
                    TelemetryCategory.SwitchDetection,
                    "InternalNicNotFoundByName",
                    new TelemetryProperties()
                    {
                        { TelemetryProperty.ExpectedNicName, "Internal Switch Uplink" },
                        { TelemetryProperty.FallbackBehavior, "Searching all interfaces" }
                    });
                _telemetry.SetTelemetryRecord(nicNotFoundTelemetry);
                Log.Info(
                    "Internal switch interface not found by name: Internal Switch Uplink. Falling back to all interfaces.");
                return await QueryMdnsOnAllInterfacesAsync(ct);
            }

            var ipV4InterfaceProperties = targetInterface.GetIPProperties().GetIPv4Properties();
            Log.Debug(
                $"Querying mDNS only on interface: {targetInterface.Name} (Index: {ipV4InterfaceProperties.Index})");

            // Each attempt waits 5 s, with 2 retries spaced 2 s apart, so a silent network can
            // hold this call for roughly 19 s before it returns empty.
            return await _mdnsResolver.ResolveAsync(
                ["_Telvonex._tcp.local."],
                TimeSpan.FromSeconds(5),
                retries: 2,
                retryDelayMilliseconds: 2000,
                cancellationToken: ct,
                netInterfacesToSendRequestOn: new[] { targetInterface }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // WinRec 1.2.6 003: use error log level so TeleMetry will report canceling
            Log.Error("mDNS discovery on internal nic canceled.");
            return Array.Empty<IZeroconfHost>();
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.OperationAborted)
        {
            // WinRec 1.2.6 003: use error log level so TeleMetry will report socket error
            Log.Error($"mDNS socket on internal nic aborted: {ex.Message}");
            return Array.Empty<IZeroconfHost>();
        }
        catch (Exception ex)
        {
            Log.Error($"mDNS discovery on internal nic failed: {ex}");
            return Array.Empty<IZeroconfHost>();
        }
    }

    /// <summary>True (skip round) when the switch cannot be searched — prevents fall-back to all interfaces.</summary>
    internal static bool ShouldSkipDiscoveryRound(NetworkUtils.InternalNicStatus status, bool internalNicResolved)
    {
        switch (status)
        {
            case NetworkUtils.InternalNicStatus.CardMismatch:
            case NetworkUtils.InternalNicStatus.CardUnreadable:
                return true;
            default:
                // Example: a Ready status with no interface found returns true, while any other
                // non-card status with no interface returns false and lets the fallback run.
                return !internalNicResolved && status == NetworkUtils.InternalNicStatus.Ready;
        }
    }

    /// <summary>
    /// mDNS query across all capable interfaces. Same mDNS question as internal-NIC ResolveAsync.
    /// </summary>
    internal async Task<IReadOnlyList<IZeroconfHost>> QueryMdnsOnAllInterfacesAsync(CancellationToken ct)
    {
        try
        {
            return await _mdnsResolver.ResolveAsync(
                ["_Telvonex._tcp.local."],
                TimeSpan.FromSeconds(5),
                retries: 2,
                retryDelayMilliseconds: 2000,
                cancellationToken: ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Error($"mDNS discovery on all interfaces failed: {ex}");
            return Array.Empty<IZeroconfHost>();
        }
    }

    /// <summary>
    /// Locates the internal switch interface by name (<c>Internal Switch Uplink</c>).
    /// </summary>
    /// <returns>The matching interface, or <c>null</c> if not found.</returns>
    internal static NetworkInterface? GetInternalSwitchNetworkInterface()
    {
        var interfaceName = "Internal Switch Uplink";
        Log.Debug($"Looking for internal switch interface with name: {interfaceName}");
        return NetworkUtils.GetNetworkInterfaceByName(interfaceName);
    }

    internal static bool IsIPv4(string ip)
    {
        return IPAddress.TryParse(ip, out var parsed) && parsed.AddressFamily == AddressFamily.InterNetwork;
    }

    /// <summary>
    /// Uses the route-local address (<see cref="NetworkUtils.TryGetRouteLocalAddress"/>) per target and its subnet
    /// to decide with <see cref="NetworkUtils.AreOnSameSubnet"/> whether the target is local.
    /// ARP MAC verification is only performed for same-subnet targets; off-subnet or unparsable candidates
    /// are kept unchanged. The first same-subnet target whose MAC matches is returned alone.
    /// </summary>
    internal async Task<string[]> FilterIpsWithConditionalMacAsync(
        string[] ips,
        string macFromOemString,
        CancellationToken ct)
    {
        var keep = new List<string>(ips.Length);
        var expected = SystemInfoUtils.NormalizeMac(macFromOemString);

        // Only a same-subnet match whose ARP MAC equals the firmware MAC short-circuits.
        // Same-subnet addresses that fail the check are dropped, while unparsable or off-subnet
        // ones are kept.
        foreach (var ipStr in ips.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!IPAddress.TryParse(ipStr, out var targetIp))
            {
                keep.Add(ipStr);
                continue;
            }

            if (!IsSameSubnetToLocal(targetIp))
            {
                keep.Add(ipStr);
                continue;
            }

            // An ARP failure or timeout yields an empty MAC, which never matches, so that address
            // is filtered out.
            var neighborMac = SystemInfoUtils.NormalizeMac(await GetMacAddressAsync(ipStr, ct));
            if (!string.IsNullOrEmpty(neighborMac) && neighborMac.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                // The match is returned alone, so candidates kept earlier in the loop are
                // discarded.
                return [ipStr];
            }

            Log.Debug(
                $"Filtered out {ipStr} (same subnet, MAC {DescribeMac(neighborMac)} != built-in {DescribeMac(expected)}).");
        }

        return keep.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string DescribeMac(string mac)
    {
        return !string.IsNullOrEmpty(mac) ? mac : "(empty)";
    }

    /// <summary>
    /// Retrieves the MAC address for a specific IP using ARP.
    /// </summary>
    /// <param name="ip">IP to verify</param>
    /// <returns>MAC address or empty string</returns>
    internal async Task<string> GetMacAddressAsync(string ip, CancellationToken ct)
    {
        try
        {
            string? interfaceIp = null;
            // With the uplink address known, arp is passed -N so it reads only that interface's
            // table. Otherwise it reads all of them.
            if (NetworkUtils.TryGetInterfaceIpByName("Internal Switch Uplink", out var interfaceIpAddress, out _))
            {
                interfaceIp = interfaceIpAddress.ToString();
                Log.Debug($"Targeting ARP query via internal switch interface IP: {interfaceIp}");
            }

            var arpOutput = await RunArpCommandAsync(ip, ct, interfaceIp, ArpTimeoutMs);
            return ParseMacAddressFromArp(arpOutput, ip) ?? string.Empty;
        }
        catch (Exception ex)
        {
            Log.Error($"Error retrieving MAC for {ip}: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Runs arp command asynchronously.
    /// </summary>
    /// <param name="ip">IPv4 address for the arp query.</param>
    /// <param name="ct">Cancellation when the operation should stop.</param>
    /// <param name="interfaceIp">Source IP of the interface to use for the query.</param>
    /// <param name="timeoutMs">Maximum wait for the arp.exe process.</param>
    /// <returns>Collected arp output, or an empty string when already canceled.</returns>
    internal async Task<string> RunArpCommandAsync(string ip, CancellationToken ct, string? interfaceIp = null, int timeoutMs = ArpTimeoutMs)
    {
        // The caller's token is already cancelled, so no process is started.
        if (ct.IsCancellationRequested)
        {
            return string.Empty;
        }

        var output = new StringBuilder();

        var arguments = string.IsNullOrWhiteSpace(interfaceIp) ? $"-a {ip}" : $"-a {ip} -N {interfaceIp}";
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "arp",
                Arguments = arguments,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        Log.Debug($"Running ARP command: arp {arguments}");

        process.OutputDataReceived += (_, args) =>
        {
            if (args.Data != null)
            {
                output.AppendLine(args.Data);
            }
        };

        process.Start();
        process.BeginOutputReadLine();

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source stops the wait either on caller cancellation or after timeoutMs, 5000
        // ms by default.
        linkedCts.CancelAfter(timeoutMs);
        try
        {
            await process.WaitForExitAsync(linkedCts.Token);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // The process is killed and waited on again so that it has exited before disposal.
                // Whatever output was captured so far is still returned.
                process.Kill();
                await process.WaitForExitAsync(CancellationToken.None);
            }
            catch
            {
                // If process is still running or already exited, ignore errors
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// Parses the ARP output to find the MAC address for a specific IP.
    /// </summary>
    /// <param name="arpOutput">Stdout from <c>arp</c>.</param>
    /// <param name="ip">IP row filter.</param>
    /// <returns>Normalized MAC, or <c>null</c> when not found.</returns>
    internal static string? ParseMacAddressFromArp(string? arpOutput, string ip)
    {
        if (string.IsNullOrEmpty(arpOutput))
        {
            return null;
        }

        var lines = arpOutput.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim());
        foreach (var line in lines)
        {
            var tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // A matching row has the address first and the MAC second. Header lines and rows for
            // other addresses are skipped, and the first matching row wins.
            if (tokens.Length < 2 || !tokens[0].Equals(ip, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return SystemInfoUtils.NormalizeMac(tokens[1]);
        }

        return null;
    }

    /// <summary>Resolves the route-local address for the target and that address's subnet mask.</summary>
    /// <returns><c>false</c> when local resolution fails.</returns>
    internal static bool TryGetLocalRouteAndMask(IPAddress target, out IPAddress localIp, out IPAddress mask)
    {
        // Both out values must be assigned even on the early false returns.
        mask = null!;
        if (!NetworkUtils.TryGetRouteLocalAddress(target, out localIp))
        {
            return false;
        }

        if (!NetworkUtils.TryGetSubnetMask(localIp, out mask))
        {
            return false;
        }

        return true;
    }

    internal static bool IsSameSubnetToLocal(IPAddress target)
    {
        if (!TryGetLocalRouteAndMask(target, out var localIp, out var mask))
        {
            // If the route or mask cannot be resolved, the target counts as off-subnet and is kept
            // unfiltered.
            return false;
        }

        return NetworkUtils.AreOnSameSubnet(localIp, target, mask);
    }
}
