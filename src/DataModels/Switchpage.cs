/*
 * Holds thirteen settable string properties with no logic, each null until assigned; the switch
 * page reads properties with these same names from translation.SwitchPage for card titles, prompts
 * and status texts.
 */
namespace ZalroRia.DataModels
{
    public class Switchpage
    {
        public string Title { get; set; }
        public string UpTime { get; set; }
        public string Version { get; set; }
        public string SerialNumber { get; set; }
        public string SystemLogs { get; set; }
        public string Export { get; set; }
        public string ExportPrompt { get; set; }
        public string SwitchReady { get; set; }
        public string SwitchUnavailable { get; set; }
        public string Reboot { get; set; }
        public string RebootPrompt { get; set; }
        public string DeviceInfo { get; set; }
        public string NotAvailable { get; set; }

    }
}
