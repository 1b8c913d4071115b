using Microsoft.Win32;
using ZalroRia.Utils;
using System.Management;

namespace ZalroRia.Telemetry
{
    public class TelemetrySettingsProvider
    {
        private const string RegistryKeyPathClient = @"SOFTWARE\Telvonex Communications\TELVONEX Camera Station";
        private const string RegistryKeyPathServer = @"SOFTWARE\Telvonex Communications\TELVONEX Camera Station Server";
        private const string OptInTelemetry = "OptInTelemetry";
        private const string MayShareAnonymousData = "Telemetry.MayShareAnonymousData";
        private const string UserId = "Telemetry.UserId";
        private static readonly string DefaultValue = string.Empty;

        public static string GetTelemetryUserId()
        {
            return RegistryUtils.GetLocalMachineString(UserId, DefaultValue, RegistryKeyPathServer);
        }

        /// <summary>
        /// The current-user OptInTelemetry value wins. Reading it with defaults false and then true
        /// tells "set to 1", "set to 0" and "missing" apart without a separate existence check.
        /// </summary>
        public static bool GetTelemetryStatus()
        {
            // If user has opted in, return true
            if (RegistryUtils.GetCurrentUserDword(OptInTelemetry, false))
                return true;

            // If user has opted out, return false; otherwise proceed to check other settings
            if (!RegistryUtils.GetCurrentUserDword(OptInTelemetry, true))
                return false;

            string client = RegistryUtils.GetLocalMachineString(MayShareAnonymousData, DefaultValue, RegistryKeyPathClient);
            string server = RegistryUtils.GetLocalMachineString(MayShareAnonymousData, DefaultValue, RegistryKeyPathServer);

            // If any setting says deny
            if (client == "0" || server == "0")
                return false;

            // If at least one setting allows
            if (client == "1" || server == "1")
                return true;

            // Default: telemetry allowed if both are not set
            return (string.IsNullOrEmpty(client) && string.IsNullOrEmpty(server));
        }

        /// <summary>
        /// Profiles with Special = 'False' are those of regular users, not system or service
        /// profiles. Any WMI failure is reported as 0.
        /// </summary>
        public static int CountLocalUsers()
        {
            try
            {
                // WMI query to get non-special user profiles (regular users)
                var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_UserProfile WHERE Special = 'False'");
                int userCount = 0;

                foreach (ManagementBaseObject mo in searcher.Get())
                    userCount++;

                return userCount;
            }
            catch
            {
                return 0; // Return 0 if there is an issue
            }
        }
    }
}
