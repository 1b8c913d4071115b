/*
 * Newtonsoft.Json data classes for the switch's device-information responses, each mapping
 * snake_case JSON keys to PascalCase properties through JsonProperty. Nested responses are built
 * by composition; for example, the network overview holds separate IPv4 and host parts. A key
 * missing from a payload leaves its property at the default, which is null for strings and
 * objects, false for flags and zero for numbers.
 */
using Newtonsoft.Json;

namespace ZalroRia.SwitchUtils
{
    // Serial Number
    public class SerialNumberInfo
    {
        [JsonProperty("mdoel_name")]
        public string ModelName { get; set; }

        [JsonProperty("serial_number")]
        public string SerialNumber { get; set; }

        [JsonProperty("hardware_version")]
        public string HardwareVersion { get; set; }

        [JsonProperty("boot_time")]
        public string BootTime { get; set; }
    }

    // Uptime
    public class UptimeInfo
    {
        [JsonProperty("uptime")]
        public string Uptime { get; set; }
    }

    // Port Info
    public class PortInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("linked")]
        public bool Linked { get; set; }
    }

    // Bitrate
    public class TransmitRate
    {
        [JsonProperty("transmit")]
        public double Transmit { get; set; }
    }

    public class BitrateInfo
    {
        /// <summary>
        /// Reads a nested object: for example, {"transmit_rate":{"transmit":12.5}} gives
        /// TransmitRate.Transmit = 12.5. If the inner object is missing, TransmitRate stays null.
        /// </summary>
        [JsonProperty("transmit_rate")]
        public TransmitRate TransmitRate { get; set; }
    }

    // Power Requested
    public class PowerRequestedInfo
    {
        /// <summary>
        /// PowerRequested is a string here but a double in PoePowerInfo under the same key.
        /// </summary>
        [JsonProperty("power_requested")]
        public string PowerRequested { get; set; }
    }

    // POE Power
    public class PoePowerInfo
    {
        /// <summary>
        /// Numeric here, while PortInfo.Id is a string, so the two ids cannot be compared without a
        /// conversion.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("power_allocated")]
        public bool PowerAllocated { get; set; }

        [JsonProperty("power_requested")]
        public double PowerRequested { get; set; }

        [JsonProperty("power_used")]
        public double PowerUsed { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }

    // Power Budget
    public class PowerBudgetInfo
    {
        [JsonProperty("power_budget")]
        public int PowerBudget { get; set; }
    }

    // IPv4 Info
    public class Ipv4Info
    {
        [JsonProperty("ipaddr")]
        public string IpAddress { get; set; }

        [JsonProperty("netmask")]
        public string Netmask { get; set; }

        [JsonProperty("gateway")]
        public string Gateway { get; set; }
    }

    // Host Info
    public class HostInfo
    {
        [JsonProperty("dns_1")]
        public string Dns1 { get; set; }

        [JsonProperty("dns_2")]
        public string Dns2 { get; set; }
    }

    // Network Overview
    public class NetworkOverviewInfo
    {
        /// <summary>
        /// The two parts are separate objects, so check each one for null before reading addresses
        /// from it.
        /// </summary>
        [JsonProperty("ipv4")]
        public Ipv4Info Ipv4 { get; set; }

        [JsonProperty("hostinfo")]
        public HostInfo HostInfo { get; set; }
    }

    // DHCP Overview
    public class DhcpOverviewInfo
    {
        /// <summary>
        /// Typed as a string, unlike the boolean Enabled on PoePowerInfo, so callers compare text
        /// instead of testing a flag.
        /// </summary>
        [JsonProperty("enabled")]
        public string Enabled { get; set; }

        [JsonProperty("start_ip")]
        public string StartIp { get; set; }

        [JsonProperty("end_ip")]
        public string EndIp { get; set; }

        [JsonProperty("has_other_dhcp")]
        public bool HasOtherDhcp { get; set; }
    }

    public class PowerAllocationPolicyInfo
    {
        [JsonProperty("policy")]
        public string Policy { get; set; }
    }
}
