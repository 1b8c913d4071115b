/*
 * Finds the switch on the local network and reports the result as a SwitchDetectionStatus.
 * RetrieveSwitchStatusAsync first checks the internal uplink setting and then pings the last known
 * IP; it browses over mDNS with GetSwitchIp only when that ping fails. GetSwitchIp keeps the
 * distinct IPv4 addresses of matching services. When MAC filtering is supported and a built-in MAC
 * is found, it keeps only addresses whose ARP entry matches that MAC, running arp for all
 * addresses in parallel. A single result becomes the new last known IP and is saved in the current
 * user's registry.
 */
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils;
using ZalroRia.Utils;
using Zeroconf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ZalroRia
{
    /// <summary>
    /// Handles the switch detection status.
    /// </summary>
    public class SwitchDetection
    {
        /// <summary>
        /// Retrieves the switch status asynchronously.
        /// </summary>
        public async Task<SwitchDetectionStatus> RetrieveSwitchStatusAsync()
        {
            // With the uplink off, detection ends before any network traffic.
            if (!CheckLocalSwitchStatus.IsInternalSwitchUplinkEnabled())
                return await Task.FromResult(SwitchDetectionStatus.NICUplinkDisabled);

            // A last known IP that still answers ping counts as SingleIp without browsing again.
            if (!NetworkUtils.CheckForConnectionWithPing(SwitchUserControl.LastKnownSwitchIP))
            {
                string[] switchIps = await GetSwitchIp();

                // 0 addresses gives Empty; 1 is adopted, saved and gives SingleIp; 2 or more are
                // listed in a message box and give MultipleIPs, leaving LastKnownSwitchIP
                // unchanged.
                switch (switchIps.Length)
                {
                    case 0: return await Task.FromResult(SwitchDetectionStatus.Empty);

                    case 1:
                        SwitchUserControl.LastKnownSwitchIP = switchIps[0];
                        SaveSwitchIpToRegistry(SwitchUserControl.LastKnownSwitchIP);
                        break;

                    default:
                        UIManager.MessageBox("More than one switch was found on the network:\n" + string.Join("\n", switchIps));
                        return await Task.FromResult(SwitchDetectionStatus.MultipleIPs);
                }
            }

            return await Task.FromResult(SwitchDetectionStatus.SingleIp);
        }

        /// <summary>
        /// Gets the switch IP addresses.
        /// </summary>
        public static async Task<string[]> GetSwitchIp()
        {
            try
            {
                var zeroconfResults = await ZeroconfResolver.ResolveAsync("_Telvonex._tcp.local.");

                // Hosts are filtered by a case-sensitive display-name substring, then all their
                // addresses are flattened, limited to IPv4 and deduplicated, so one address
                // announced twice counts once.
                var switchResponses = zeroconfResults
                    .Where(r => r.DisplayName.Contains("Telvonex S22"))
                    .SelectMany(r => r.IPAddresses)
                    .Where(ip => IsIPv4(ip) && ip != string.Empty)
                    .Distinct()
                    .ToArray();

                if (!switchResponses.Any())
                    return Array.Empty<string>(); // No switches found

                // Without MAC filtering support, every discovered address is returned unchecked.
                if (!NvrModel.SupportMacFiltering)
                    return switchResponses;

                string builtInMac = SystemInfoUtils.ExtractMacAddressFromOemStrings();
                // If no MAC can be read from the OEM strings, filtering is skipped instead of
                // rejecting every address.
                if (string.IsNullOrEmpty(builtInMac))
                    return switchResponses;

                // Task.WhenAll returns results in the same order as switchResponses, which lets
                // the loop below pair them by index.
                var ipToMacResults = await Task.WhenAll(
                    switchResponses.Select(ip => GetMacAddressAsync(ip))
                );

                var matchingIps = new List<string>();
                for (int i = 0; i < switchResponses.Length; i++)
                {
                    // The comparison ignores case. A failed ARP lookup yields an empty string,
                    // which never equals the non-empty built-in MAC.
                    if (string.Equals(ipToMacResults[i], builtInMac, StringComparison.OrdinalIgnoreCase))
                        matchingIps.Add(switchResponses[i]);
                }

                return matchingIps.ToArray();
            }
            catch (Exception)
            {
                // Any failure in discovery or filtering is reported the same way as finding no
                // switch.
                return Array.Empty<string>();
            }
        }

        private static bool IsIPv4(string ipAddress)
        {
            // IPv6 addresses and text that is not an address both return false.
            return IPAddress.TryParse(ipAddress, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        }

        /// <summary>
        /// Returns an empty string instead of null or an exception, so the index-matched comparison
        /// in GetSwitchIp needs no null checks.
        /// </summary>
        private static async Task<string> GetMacAddressAsync(string ipAddress)
        {
            try
            {
                string arpResult = await RunArpCommandAsync(ipAddress);
                string mac = ParseMacAddressFromArp(arpResult, ipAddress);
                return mac ?? string.Empty;

            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs "arp -a &lt;ip&gt;" with no window and collects stdout. It returns that output if
        /// arp exits within timeoutMilliseconds (default 5000 ms); otherwise it kills the process
        /// and returns an empty string.
        /// </summary>
        private static async Task<string> RunArpCommandAsync(string ipAddress, int timeoutMilliseconds = 5000)
        {
            var outputBuilder = new StringBuilder();

            using var arpProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "arp",
                    Arguments = $"-a {ipAddress}",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            // Lines arrive on another thread; a null Data marks the end of the stream and is
            // skipped.
            arpProcess.OutputDataReceived += (sender, args) =>
            {
                if (args.Data != null)
                    outputBuilder.AppendLine(args.Data);
            };

            arpProcess.Start();
            arpProcess.BeginOutputReadLine();

            // WaitForExit runs on a pool thread so it can be raced against the delay.
            var exitTask = Task.Run(() => arpProcess.WaitForExit());
            var timeoutTask = Task.Delay(timeoutMilliseconds);

            // Wait for whichever finishes first
            var finished = await Task.WhenAny(exitTask, timeoutTask);

            if (finished == exitTask)
            {
                await exitTask; // Ensure written output is complete
                return outputBuilder.ToString();
            }

            try
            {
                // Kill can throw if arp exited just after the race; that is ignored and the
                // timeout result stands.
                arpProcess.Kill(); // Timeout occurred
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Finds the line whose first token is exactly ipAddress and normalizes its second token as
        /// the MAC. The trailing space in the StartsWith test keeps an address ending in .1 from
        /// matching a line for one ending in .12. Splitting on Environment.NewLine matches the
        /// endings AppendLine wrote.
        /// </summary>
        private static string ParseMacAddressFromArp(string arpResult, string ipAddress)
        {
            if (string.IsNullOrEmpty(arpResult)) return null;

            var lines = arpResult.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                string trimmed = line.TrimStart();
                if (trimmed.StartsWith(ipAddress + " ", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals(ipAddress, StringComparison.OrdinalIgnoreCase))
                {
                    // The untrimmed line is split, but RemoveEmptyEntries drops the leading
                    // blanks, so parts[0] is the IP and parts[1] the MAC column.
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2)
                        return SystemInfoUtils.NormalizeMac(parts[1]);
                }
            }

            return null;
        }

        public static void SaveSwitchIpToRegistry(string Ip)
        {
            // Text that is not a valid IP is ignored, leaving the stored value unchanged.
            if (!IPAddress.TryParse(Ip, out var ip))
                return;

            RegistryUtils.SetCurrentUserString("SwitchIp", Ip);
        }

        public enum SwitchDetectionStatus
        {
            /// <summary>
            /// RetrieveSwitchStatusAsync never returns Null.
            /// </summary>
            Null,
            Empty,
            SingleIp,
            MultipleIPs,
            NICUplinkDisabled,
        }
    }
}
