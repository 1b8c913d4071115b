using System;
using System.Management;
using System.Net.NetworkInformation;

namespace ZalroRia.SwitchUtils
{
    public class CheckLocalSwitchStatus
    {
        /// <summary>
        /// Checks if the NIC responsible for direct connection between switch uplink and nvr is enabled/connected
        /// </summary>
        /// <returns> true / false </returns>
        public static bool IsInternalSwitchUplinkEnabled()
        {
            var version = Utils.WindowsImageUtils.GetImageVersion();
            // these image versions are always treated as having the uplink enabled
            if (version == "4.0.15.03" || version == "1.1")
            {
                return true;
            }

            // The device ID is cached in settings and looked up only while the cache is empty. A
            // lookup that finds no match saves null, so the lookup runs again next time.
            if (string.IsNullOrEmpty(Properties.Settings.Default.InternalSwitchUplink_DeviceID))
            {
                // device id can be fetched even when cable is unplugged
                try
                {
                    // If the interface is missing, a null description reaches GetDeviceIDByName
                    // and String.Contains throws; the catch below turns that into false.
                    var deviceDescription = GetDescriptionByInterfaceName("Internal Switch Uplink");
                    var currentDeviceID = GetDeviceIDByName(deviceDescription);

                    Properties.Settings.Default.InternalSwitchUplink_DeviceID = currentDeviceID;
                    Properties.Settings.Default.Save();
                }
                // Internal Switch Uplink not found
                catch
                {
                    return false;
                }
            }

            // The cached ID is trusted as is; only its current WMI status is checked.
            if (IsNICEnabled(Properties.Settings.Default.InternalSwitchUplink_DeviceID))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Retrieves the network interface with a specific name.
        /// </summary>
        /// <param name="interfaceName">The name of the network interface.</param>
        /// <returns>The description of the network interface, or null if not found.</returns>
        public static string GetDescriptionByInterfaceName(string interfaceName)
        {
            var allInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var networkInterface in allInterfaces)
            {
                // Matches the connection name, not the adapter description, ignoring case.
                if (networkInterface.Name.Equals(interfaceName, StringComparison.OrdinalIgnoreCase))
                {
                    return networkInterface.Description;
                }
            }

            return null;
        }

        /// <summary>
        /// The code below will list all PnP devices connected to a PCI device and get the PNPDeviceID of each child by their description
        /// </summary>
        public static string GetDeviceIDByName(string targetName)
        {
            var query = "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'PCI%'";
            var pciSearcher = new ManagementObjectSearcher("root\\CIMV2", query);
            var pciCollection = pciSearcher.Get();

            foreach (ManagementObject pciDevice in pciCollection)
            {
                var deviceName = pciDevice["Name"] as string;
                // Case-sensitive substring match; the first PCI entity whose name contains the
                // description wins.
                if (deviceName != null && deviceName.Contains(targetName))
                {
                    return pciDevice["DeviceID"] as string;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks if a network interface with a specific PNP Device ID is enabled/plugged in 
        /// </summary>
        public static bool IsNICEnabled(string targetPNPDeviceID)
        {
            try
            {
                // Searches every PnP entity, not only PCI ones, so any entity with the cached ID
                // can match.
                var query = $"SELECT * FROM Win32_PnPEntity";
                var searcher = new ManagementObjectSearcher("root\\CIMV2", query);
                var collection = searcher.Get();

                foreach (ManagementObject obj in collection)
                {
                    var DeviceID = obj["DeviceID"] as string;

                    // A matching entity whose status is not "OK" does not stop the loop; true
                    // needs a match reporting "OK". Any WMI error gives false.
                    if (DeviceID != null && DeviceID.Equals(targetPNPDeviceID, StringComparison.OrdinalIgnoreCase))
                    {
                        if (obj["Status"] != null && obj["Status"].ToString().Equals("OK", StringComparison.OrdinalIgnoreCase)) { return true; }
                    }
                }
            }
            catch { return false; }

            return false;
        }
    }
}
