using System;
using System.IO;
using System.Security;

namespace ZalroRia.Utils
{
    internal class AcsUtils
    {
        private static readonly string exeRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\\{2C76687B-BE8D-4a67-9558-9D34729FB7B9}_is1";
        private static readonly string msiRegistryPath = @"SOFTWARE\Telvonex Communications\TELVONEX Camera Station";
        private const string AcsVersionWithBackupEndpoint = "5.53.59327";

        /// <summary>
        /// Determines whether this is a Full Install (Server + Client) by checking the registry.
        /// Returns true if Full Install, false if Client Only or if no install type is recorded.
        /// Defaults to true (Full Install) if ACS is not installed or the registry cannot be read.
        /// </summary>
        public static bool IsFullInstall()
        {
            // ACS counts as not installed when no parseable DisplayVersion is found, so a missing
            // or unreadable version also means Full Install.
            if (!IsAcsInstalled())
            {
                // When ACS is not even installed, default to Full Install.
                return true;
            }

            try
            {
                var indexName = "Inno Setup: Setup Type";

                // The MSI InstallType value is tried first and the setup-program key second. If
                // neither value exists, the result is false, not the Full Install default.
                string? installType = RegistryUtils.GetLocalMachineString("InstallType", null, msiRegistryPath)
                                      ?? RegistryUtils.GetLocalMachineString(indexName, null, exeRegistryPath);

                // Full Install only when a value was found and it does not indicate a Client-only install.
                return installType != null && !InstallTypeIndicatesClient(installType);
            }
            catch (SecurityException ex)
            {
                UIManager.MessageBox($"Security error while trying to access the registry: {ex.Message}", "", System.Windows.MessageBoxButton.OK, ZalroRia.Controls.CustomMessageBoxWindow.MessageBoxIcon.Collapsed);
            }
            catch (IOException ex)
            {
                UIManager.MessageBox($"I/O error while trying to access the registry: {ex.Message}", "", System.Windows.MessageBoxButton.OK, ZalroRia.Controls.CustomMessageBoxWindow.MessageBoxIcon.Collapsed);
            }

            // Default assumption on registry errors: Full Install.
            return true;
        }

        /// <summary>
        /// Interprets a raw registry value that may indicate a Client-only install.
        /// </summary>
        /// <param name="installTypeValue">Raw registry value (e.g. InstallType or Setup Type).</param>
        /// <returns>True if the value indicates a Client install; otherwise false.</returns>
        public static bool InstallTypeIndicatesClient(string installTypeValue)
        {
            // Any value containing "client" is treated as Client-only.
            return installTypeValue.IndexOf("client", StringComparison.OrdinalIgnoreCase) >= 0;
        }


        public static bool IsAcsInstalled()
        {
            return GetInstalledVersion() != null;
        }

        public static Version? GetInstalledVersion()
        {
            const string displayVersionValue = "DisplayVersion";

            // The reverse key order from IsFullInstall: the setup-program key is tried first, then
            // the MSI key. Text that Version.TryParse rejects yields null.
            string? versionString = RegistryUtils.GetLocalMachineString(displayVersionValue, null, exeRegistryPath)
                                    ?? RegistryUtils.GetLocalMachineString(displayVersionValue, null, msiRegistryPath);

            if (!string.IsNullOrEmpty(versionString) && Version.TryParse(versionString, out Version? version))
            {
                return version;
            }

            return null;
        }

        public static string AcsBackupFolder()
        {
            // The fallback path is returned when the value is absent, which is the only basis for
            // the non-null assertion.
            return RegistryUtils.GetLocalMachineString("BackupDir", @"C:\ProgramData\Telvonex Communications\TELVONEX Camera Station Server\backup", @"Software\Telvonex Communications\TELVONEX Camera Station Server")!;

        }

        public static bool IsBackupSupported()
        {
            var currentVersion = GetInstalledVersion();
            if (currentVersion != null)
            {
                // Example: 5.54.0 or 5.53.59327 passes the minimum, while 5.53.59326 does not.
                Version currentVer = new Version(currentVersion.ToString());
                Version minVersion = new Version(AcsVersionWithBackupEndpoint);
                return currentVer.CompareTo(minVersion) >= 0;
            }
            return false;
        }

        public static int PortNumberBase()
        {
            string registryPath = @"HKEY_LOCAL_MACHINE\Software\Telvonex Communications\TELVONEX Camera Station Server";
            string valueName = "PortNumberBase";
            object? portNumberBase = Microsoft.Win32.Registry.GetValue(registryPath, valueName, null);
            if (portNumberBase != null)
            {
                // Adds 4 to the stored base; a base of 55752 gives 55756, the same as the
                // fallback.
                return int.Parse(portNumberBase.ToString()) + 4;
            }
            else
            {
                return 55756;
            }
        }

        public static bool IsProVersionInstalled()
        {
            var currentVersion = GetInstalledVersion();
            Version proVersion = new Version("6.0.0.0");
            return currentVersion != null && currentVersion >= proVersion;
        }


    }
}
