/*
 * Collects the settings gathered by a setup wizard into one object. The object has sections for
 * theme, computer name, power, date and time, and a list of network adapters. Each section carries
 * its own IsContentChanged flag, so changes are recorded per section.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System;
using ZalroRia.Utils;

namespace ZalroRia.DataModels
{
    public class WizardData
    {
        /// <summary>
        /// Every section is created here except PowerConfig, which stays null until something
        /// assigns it.
        /// </summary>
        public WizardData()
        {
            ThemeSettings = new();
            ComputerNameSettings = new();
            DateTime = new();
            NetworkSettingsList = new();
        }

        public ThemeSettings ThemeSettings { get; set; }
        public ComputerNameSettings ComputerNameSettings { get; set; }
        public PowerSettings? PowerConfig { get; set; }
        public DateTimeSettings DateTime { get; set; }
        /// <summary>
        /// Starts empty; holds one entry per network adapter added.
        /// </summary>
        public List<NetworkSettings> NetworkSettingsList { get; set; }
    }

    public class ThemeSettings
    {
        public AppTheme CurrentTheme { get; set; }
        public bool IsContentChanged { get; set; }
    }

    public class ComputerNameSettings
    {
        public string? ComputerName { get; set; }
        public bool IsContentChanged { get; set; }
    }

    public class PowerSettings
    {
        public bool NeverSleep { get; set; }
        public bool NeverTurnOffDisplay { get; set; }
        public bool IsContentChanged { get; set; }
    }

    public class DateTimeSettings
    {
        /// <summary>
        /// Each instance gets its own new, unstarted Stopwatch.
        /// </summary>
        public Stopwatch Timer { get; set; } = new Stopwatch();
        public string? TimeZone { get; set; }
        public TimeSettingMode TimeMode { get; set; }
        public string? NtpServer { get; set; }
        /// <summary>
        /// Holds default(DateTime) until set.
        /// </summary>
        public DateTime ManualDateTime { get; set; }
        public bool IsContentChanged { get; set; }
    }

    public class NetworkSettings
    {
        public string? NicName { get; set; }
        public string? NicDescription { get; set; }
        public string? NicGUID { get; set; }
        public string? IpAddress { get; set; }
        public string? SubnetMask { get; set; }
        public string? DefaultGateway { get; set; }
        public string? Dns1 { get; set; }
        public string? Dns2 { get; set; }
        public bool IsDhcpEnabled { get; set; }
        /// <summary>
        /// These flags sit beside the address fields but do not clear them. Both the flags and the
        /// strings are kept as given.
        /// </summary>
        public bool IsDnsAuto { get; set; }
        public bool IsNicActive { get; set; }
        public bool IsContentChanged { get; set; }
    }
}
