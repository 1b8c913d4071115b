/*
 * Applies the wizard's network choices to one adapter, choosing between live changes and registry
 * edits by whether the adapter is active. For an active adapter it uses netsh commands and the
 * Win32_NetworkAdapterConfiguration methods in WMI. For an inactive one it writes the adapter's
 * Tcpip interface key, found by NicGUID, and then disables and re-enables the adapter with
 * Disable-NetAdapter and Enable-NetAdapter. Execute picks the DHCP or static path from
 * IsDhcpEnabled, and the helpers return bools that the paths combine: & where every step should
 * still run, and && where later steps depend on earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Windows;
using ZalroRia.DataModels;
using ZalroRia.Wizard.Interfaces;
using Microsoft.Win32;
using ZalroRia.Utils;
using ZalroRia.Controls;
using static ZalroRia.Controls.CustomMessageBoxWindow;

namespace ZalroRia.Wizard.FinishTasks
{
    public class NetworkSettingsTask : BaseWizardTask
    {
        private readonly NetworkSettings _networkSettings;
        public override string TaskType => nameof(NetworkSettingsTask);
        public override bool IsContentChanged => _networkSettings.IsContentChanged;
        public override string Title { get; }
        public override bool ShowMoreDetails => true;
        public override bool RequiresElevation => true;

        public string IpAddress => IsDhcpEnabled ? $"{_networkSettings.IpAddress} (DHCP)" : _networkSettings.IpAddress;
        public string SubnetMask => IsDhcpEnabled ? $"{_networkSettings.SubnetMask} (DHCP)" : _networkSettings.SubnetMask;
        public string DefaultGateway => IsDhcpEnabled ? $"{_networkSettings.DefaultGateway} (DHCP)" : _networkSettings.DefaultGateway;
        public string PrimaryDns => IsDnsAuto ? $"{_networkSettings.Dns1} (DHCP)" : _networkSettings.Dns1;
        public string SecondaryDns => IsDnsAuto ? $"{_networkSettings.Dns2} (DHCP)" : _networkSettings.Dns2;
        public bool IsDhcpEnabled => _networkSettings.IsDhcpEnabled;
        public bool IsDnsAuto => _networkSettings.IsDnsAuto;

        public override string ContentData
        {
            get
            {
                // The summary names only the modes (automatic or manual for IP and for DNS), not
                // the addresses themselves.
                string ipSettingsText = _networkSettings.IsDhcpEnabled ? translation.Wizard.AutomaticIpSettings : translation.Wizard.ManualIpSettings;
                string dnsSettingsText = _networkSettings.IsDnsAuto ? translation.Wizard.AutomaticDnsSettings : translation.Wizard.ManualDnsSettings;

                return $"{ipSettingsText} / {dnsSettingsText}";
            }
        }

        public NetworkSettingsTask(NetworkSettings networkSettings)
        {
            _networkSettings = networkSettings ?? throw new ArgumentNullException(nameof(networkSettings));
            // The title includes NicName, so tasks for different adapters can be told apart.
            Title = $"{translation.Wizard.NetworkSettings} ({_networkSettings.NicName})";
        }

        public override void Execute()
        {
            try
            {
                UpdateState(TaskState.Ongoing);
                if (_networkSettings.IsDhcpEnabled)
                {
                    bool dhcpResult = ApplyDhcpSettings();
                    UpdateState(dhcpResult ? TaskState.Success : TaskState.Fail);
                }
                else
                {
                    bool manualResult = ApplyManualIpSettings();
                    UpdateState(manualResult ? TaskState.Success : TaskState.Fail);
                }
            }
            catch (Exception ex)
            {
                // Exceptions that the helpers do not catch themselves end here and mark the task
                // Fail.
                UIManager.MessageBox($"Error in NetworkSettingsTask Execute: {ex.Message}", translation.Common.Error, icon: MessageBoxIcon.Error);
                UpdateState(TaskState.Fail);
            }
        }

        private bool ApplyDhcpSettings()
        {
            // An active adapter is changed through live commands; an inactive one only has its
            // registry edited and is then reset.
            if (_networkSettings.IsNicActive)
            {
                if (!EnableDhcpAndHandleDns()) return false;
            }
            else
            {
                // Each step returns early on failure, so the adapter is not reset when the
                // registry write failed.
                if (!UpdateRegistryForDhcpAndDns()) return false;
                if (!ResetNic()) return false;
            }
            return true;
        }

        private bool ApplyManualIpSettings()
        {
            if (_networkSettings.IsNicActive)
            {
                // The non-short-circuit & applies DNS even when the IP step failed, and either
                // failure returns false.
                return SetManualIpAndGateway() & ApplyManualDnsSettings();
            }
            else
            {
                // && stops at the first failure, so a failed registry write skips both the DNS
                // write and the reset. Because IsNicActive is false here, ApplyManualDnsSettings
                // writes NameServer again through UpdateRegistryForDns.
                return UpdateRegistryForIPConfig(_networkSettings)
                    && ApplyManualDnsSettings()
                    && ResetNic();
            }
        }

        private bool ApplyManualDnsSettings()
        {
            // On an active adapter SetManualDns runs whatever IsDnsAuto says; with Dns1 and Dns2
            // both empty it issues no command and returns true.
            return _networkSettings.IsNicActive ? SetManualDns(_networkSettings) : UpdateRegistryForDns(_networkSettings);
        }

        private bool EnableDhcpAndHandleDns()
        {
            // & lets the DNS step run even if enabling DHCP failed; either failure returns false.
            return EnableDhcp() & (_networkSettings.IsDnsAuto ? SetAutomaticDns() : SetManualDns(_networkSettings));
        }

        private bool SetManualIpAndGateway()
        {
            var disableDhcpSuccess = DisableDhcp();
            var setIpSuccess = disableDhcpSuccess && SetIPAddress();
            // A blank gateway counts as success with no WMI call. Otherwise the gateway is set
            // only if DisableDhcp succeeded, even when SetIPAddress failed. For example,
            // DisableDhcp true, SetIPAddress false and a gateway given returns false after the
            // gateway was still written.
            var setGatewaySuccess =
                string.IsNullOrWhiteSpace(_networkSettings.DefaultGateway) ||
                (disableDhcpSuccess && SetGateway());

            return setIpSuccess && setGatewaySuccess;
        }

        private bool UpdateRegistryForDhcpAndDns()
        {
            // The DHCP update clears NameServer to empty, and the DNS update then writes manual
            // servers when IsDnsAuto is false; swapping the order would erase them.
            return UpdateRegistryForDhcp(_networkSettings) && UpdateRegistryForDns(_networkSettings);
        }

        private static bool IsSafeQuotedArgument(string? value)
        {
            return value == null || value.IndexOfAny(new[] { '"', '\r', '\n' }) < 0;
        }

        private static string? EscapeWql(string? value)
        {
            // Backslashes are doubled before apostrophes are escaped, so the backslash added
            // before each apostrophe is not doubled again; for example, a\b's becomes a\\b\'s.
            // Null stays null and is inserted into the query as empty text.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private bool ResetNic()
        {
            // Apostrophes are doubled for a single-quoted PowerShell string, and a null
            // description becomes an empty string.
            string description = _networkSettings.NicDescription?.Replace("'", "''") ?? "";
            // Disable and Enable run in sequence in one command line, and -Confirm:$false keeps
            // either step from prompting.
            string cmd = $"Disable-NetAdapter -InterfaceDescription '{description}' -Confirm:$false; Enable-NetAdapter -InterfaceDescription '{description}' -Confirm:$false";
            bool success = ExecuteCommand(cmd, true);

            if (!success) UIManager.MessageBox($"Failed to reset the NIC: {_networkSettings.NicDescription}", translation.Common.Error, icon: MessageBoxIcon.Error);

            return success;
        }

        private bool EnableDhcp()
        {
            // A registry EnableDHCP value of 1 counts as success, so no netsh call is made.
            if (DhcpAlreadyEnabled(_networkSettings.NicGUID))
                return true;

            string cmd = $"netsh interface ip set address name=\"{_networkSettings.NicName}\" source=dhcp";
            // The command runs only if NicName has no double quote or line break; otherwise
            // success is false and the error box appears.
            bool success = IsSafeQuotedArgument(_networkSettings.NicName) && ExecuteCommand(cmd, false);

            if (!success) UIManager.MessageBox($"Error enabling DHCP for {_networkSettings.NicName}.", translation.Common.Error, icon: MessageBoxIcon.Error);

            return success;
        }

        private bool DhcpAlreadyEnabled(string nicGUID)
        {
            string regPath = $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{nicGUID}";

            try
            {
                // GetValue returns null when the key or the value is missing, which leads to
                // false. A value that is not an int makes the cast throw, which shows an error box
                // and also returns false.
                object? enableDhcpValue = Microsoft.Win32.Registry.GetValue(regPath, "EnableDHCP", null);

                if (enableDhcpValue != null)
                {
                    return (int)enableDhcpValue == 1;
                }
            }
            catch (Exception ex)
            {
                UIManager.MessageBox($"Error checking DHCP status: {ex.Message}", translation.Common.Error, icon: MessageBoxIcon.Error);
            }
            return false;
        }

        private bool SetAutomaticDns()
        {
            string cmd = $"netsh interface ip set dns name=\"{_networkSettings.NicName}\" source=dhcp";
            // The same name check as in EnableDhcp gates the command, and a rejected name reports
            // the same failure message.
            bool success = IsSafeQuotedArgument(_networkSettings.NicName) && ExecuteCommand(cmd, false);

            if (!success) UIManager.MessageBox($"Error setting DNS to automatic for {_networkSettings.NicName}.", translation.Common.Error, icon: MessageBoxIcon.Error);

            return success;
        }

        private bool DisableDhcp()
        {
            try
            {
                // Matches only IP-enabled configurations whose Description equals NicDescription;
                // with no match the loop never runs and the method returns true.
                foreach (var nic in new ManagementObjectSearcher($"SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE' and Description = '{EscapeWql(_networkSettings.NicDescription)}'").Get().Cast<ManagementObject>())
                {
                    using (nic)
                    {
                        // EnableStatic, called after this, turns DHCP off on its own; the adapter
                        // is only re-read here, and a WMI error fails the method.
                        nic.Get();
                    }
                }
            }
            catch (Exception ex)
            {
                UIManager.MessageBox($"Error disabling DHCP: {ex.Message}", translation.Common.Error, icon: MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        private bool SetIPAddress()
        {
            try
            {
                foreach (var nic in new ManagementObjectSearcher($"SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE' and Description = '{EscapeWql(_networkSettings.NicDescription)}'").Get().Cast<ManagementObject>())
                {
                    using (nic)
                    {
                        // One address and one mask are passed. A nonzero ReturnValue is logged and
                        // returns false without an error box, while an exception gets both the log
                        // entry and the box.
                        var methodParams = nic.GetMethodParameters("EnableStatic");
                        methodParams["IPAddress"] = new[] { _networkSettings.IpAddress };
                        methodParams["SubnetMask"] = new[] { _networkSettings.SubnetMask };

                        var result = nic.InvokeMethod("EnableStatic", methodParams, null);
                        // The first adapter whose call returns nonzero ends the loop, and any
                        // later matching adapters are left unchanged.
                        uint ret = (uint)result!["ReturnValue"];
                        if (ret != 0)
                        {
                            Log.Error($"EnableStatic failed with return code: {ret}");
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error setting IP Address: {ex.Message}");
                UIManager.MessageBox($"Error setting IP Address: {ex.Message}", translation.Common.Error, icon: MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        private bool SetGateway()
        {
            try
            {
                foreach (var nic in new ManagementObjectSearcher($"SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE' and Description = '{EscapeWql(_networkSettings.NicDescription)}'").Get().Cast<ManagementObject>())
                {
                    using (nic)
                    {
                        var methodParams = nic.GetMethodParameters("SetGateways");
                        // Only DefaultIPGateway is passed, as a one-element array; the same
                        // return-code and exception handling as SetIPAddress applies.
                        methodParams["DefaultIPGateway"] = new[] { _networkSettings.DefaultGateway };

                        var result = nic.InvokeMethod("SetGateways", methodParams, null);
                        uint ret = (uint)result!["ReturnValue"];
                        if (ret != 0)
                        {
                            Log.Error($"SetGateways failed with return code: {ret}");
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error setting Gateway: {ex.Message}");
                UIManager.MessageBox($"Error setting Gateway: {ex.Message}", translation.Common.Error, icon: MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        private bool SetManualDns(NetworkSettings settings)
        {
            bool success = true;

            // Each DNS entry is optional: an empty one is skipped and leaves success unchanged.
            if (!string.IsNullOrEmpty(settings.Dns1))
            {
                string cmdPrimaryDns = $"netsh interface ip set dns name=\"{settings.NicName}\" source=static addr={settings.Dns1} register=PRIMARY";
                // The address reaches netsh only after it parses as an IP address; "set ...
                // source=static" replaces the adapter's DNS list with this primary.
                success &= IsSafeQuotedArgument(settings.NicName) && IPAddress.TryParse(settings.Dns1, out _) && ExecuteCommand(cmdPrimaryDns, false);
            }

            if (!string.IsNullOrEmpty(settings.Dns2))
            {
                // Runs after the primary, so "add ... index=2" places the secondary behind the
                // list the set command just wrote.
                string cmdSecondaryDns = $"netsh interface ip add dns name=\"{settings.NicName}\" addr={settings.Dns2} index=2";
                success &= IsSafeQuotedArgument(settings.NicName) && IPAddress.TryParse(settings.Dns2, out _) && ExecuteCommand(cmdSecondaryDns, false);
            }

            return success;
        }

        private bool UpdateRegistryForDhcp(NetworkSettings settings)
        {
            // regPath carries the hive for Registry.SetValue, while interfaceSubKeyPath leaves it
            // out for OpenSubKey on LocalMachine.
            string regPath = $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{settings.NicGUID}";
            string interfaceSubKeyPath = $@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{settings.NicGUID}";

            try
            {
                Microsoft.Win32.Registry.SetValue(regPath, "EnableDHCP", 1, Microsoft.Win32.RegistryValueKind.DWord);
                Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(interfaceSubKeyPath, true);
                // DisableDhcpOnConnect is deleted only when present, because DeleteValue throws
                // for a missing value.
                if (key is not null && key.GetValue("DisableDhcpOnConnect") is not null)
                {
                    key.DeleteValue("DisableDhcpOnConnect");
                }
                key?.Close();

                // The static address, mask and gateway are cleared as empty multi-strings, and
                // NameServer is cleared as an empty string.
                Microsoft.Win32.Registry.SetValue(regPath, "IPAddress", new string[] { }, Microsoft.Win32.RegistryValueKind.MultiString);
                Microsoft.Win32.Registry.SetValue(regPath, "SubnetMask", new string[] { }, Microsoft.Win32.RegistryValueKind.MultiString);
                Microsoft.Win32.Registry.SetValue(regPath, "DefaultGateway", new string[] { }, Microsoft.Win32.RegistryValueKind.MultiString);
                Microsoft.Win32.Registry.SetValue(regPath, "NameServer", "", Microsoft.Win32.RegistryValueKind.String);
                return true;
            }
            catch (Exception ex)
            {
                UIManager.MessageBox($"Error enabling DHCP via registry: {ex.Message}", translation.Common.Error, icon: MessageBoxIcon.Error);
                return false;
            }
        }

        private bool UpdateRegistryForIPConfig(NetworkSettings settings)
        {
            string regPath = $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{settings.NicGUID}";

            try
            {
                Microsoft.Win32.Registry.SetValue(regPath, "EnableDHCP", 0, Microsoft.Win32.RegistryValueKind.DWord);
                Microsoft.Win32.Registry.SetValue(regPath, "IPAddress", new string[] { settings.IpAddress }, Microsoft.Win32.RegistryValueKind.MultiString);
                Microsoft.Win32.Registry.SetValue(regPath, "SubnetMask", new string[] { settings.SubnetMask }, Microsoft.Win32.RegistryValueKind.MultiString);
                // An empty gateway leaves any stored DefaultGateway as it was.
                if (!string.IsNullOrEmpty(settings.DefaultGateway))
                {
                    Microsoft.Win32.Registry.SetValue(regPath, "DefaultGateway", new string[] { settings.DefaultGateway }, Microsoft.Win32.RegistryValueKind.MultiString);
                }
                if (!settings.IsDnsAuto)
                {
                    List<string> dnsServers = new List<string>();
                    if (!string.IsNullOrEmpty(settings.Dns1)) dnsServers.Add(settings.Dns1);
                    if (!string.IsNullOrEmpty(settings.Dns2)) dnsServers.Add(settings.Dns2);
                    Microsoft.Win32.Registry.SetValue(regPath, "NameServer", string.Join(",", dnsServers), Microsoft.Win32.RegistryValueKind.String);
                }
                else
                {
                    Microsoft.Win32.Registry.SetValue(regPath, "NameServer", "", Microsoft.Win32.RegistryValueKind.String);
                }
                return true;
            }
            catch (Exception ex)
            {
                UIManager.MessageBox($"Error updating registry for IP configuration: {ex.Message}", translation.Common.Error, icon: MessageBoxIcon.Error);
                return false;
            }
        }

        private bool UpdateRegistryForDns(NetworkSettings settings)
        {
            string regPath = $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{settings.NicGUID}";

            try
            {
                if (settings.IsDnsAuto)
                {
                    Microsoft.Win32.Registry.SetValue(regPath, "NameServer", "", Microsoft.Win32.RegistryValueKind.String);
                }
                else
                {
                    List<string> dnsServers = new List<string>();
                    if (!string.IsNullOrEmpty(settings.Dns1)) dnsServers.Add(settings.Dns1);
                    if (!string.IsNullOrEmpty(settings.Dns2)) dnsServers.Add(settings.Dns2);

                    // Unlike UpdateRegistryForIPConfig, manual mode with no servers leaves
                    // NameServer untouched and still returns true.
                    if (dnsServers.Any())
                    {
                        Microsoft.Win32.Registry.SetValue(regPath, "NameServer", string.Join(",", dnsServers), Microsoft.Win32.RegistryValueKind.String);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                UIManager.MessageBox($"Error updating DNS settings via registry: {ex.Message}", translation.Common.Error, icon: MessageBoxIcon.Error);
                return false;
            }
        }
    }
}
