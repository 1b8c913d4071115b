/*
 * Holds the translated strings for a help text about a subnet mismatch. There are labels for the
 * local IP, the local subnet and the switch IP. There are also titled scenarios A and B with
 * numbered steps, and DHCP-enabled and DHCP-disabled variants. Every property is initialised with
 * null!, marking it as expected to be filled on load.
 */
namespace ZalroRia.DataModels
{
    public class WrongSubnetHelp
    {
        public string Title { get; set; } = null!;
        public string Intro { get; set; } = null!;
        public string LocalIpLabel { get; set; } = null!;
        public string LocalSubnetLabel { get; set; } = null!;
        public string SwitchIpLabel { get; set; } = null!;
        public string HowToFix { get; set; } = null!;

        public string ScenarioA_Title { get; set; } = null!;
        /// <summary>
        /// Three pieces of one sentence. The middle one is kept separate so it can be shown with
        /// its own formatting.
        /// </summary>
        public string ScenarioA_Line1_Part1 { get; set; } = null!;
        public string ScenarioA_Line1_Italic { get; set; } = null!;
        public string ScenarioA_Line1_Part2 { get; set; } = null!;
        /// <summary>
        /// Scenario steps are stored as separate strings, so each step can be placed on its own.
        /// </summary>
        public string ScenarioA_Step1_WithIp { get; set; } = null!;
        public string ScenarioA_Step2 { get; set; } = null!;

        public string ScenarioIfDhcpEnabled_Bold { get; set; } = null!;
        public string ScenarioA_Step3a_Text { get; set; } = null!;

        public string ScenarioIfDhcpDisabledBold { get; set; } = null!;
        public string ScenarioAB_StepB_Text { get; set; } = null!;

        public string ScenarioB_Step1a_Text { get; set; } = null!;
        public string ScenarioA_Step4 { get; set; } = null!;
        public string ScenarioB_Title { get; set; } = null!;

        public string MoreDetails { get; set; } = null!;
        public string OpenNetworkSettings { get; set; } = null!;
    }
}
