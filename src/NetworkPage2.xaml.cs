/*
 * Drives the wizard page for the second network interface. It labels the controls from
 * App.Translation and shows a port illustration for the current model. It fills the address, mask,
 * gateway and two DNS boxes from saved Settings, falling back to the second entry of a JSON file
 * in the user's Temp folder. Each text handler saves its box to Settings.Default, sets one of the
 * static wrong* flags from a range regex and cross-field rules, then calls IPvalidation, which
 * turns those flags plus the DHCP and DNS toggles into the enabled state of Navigation.GetNext.
 * Because IPvalidation reads only the flags, every caller must update its flag first. Focus-loss
 * handlers wait briefly, then show a modal error popup for a malformed value when manual entry is
 * on and Next is disabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalroRia.Helpers;
using ZalroRia.Properties;
using ZalroRia.Utils;

namespace ZalroRia
{
    public partial class NetworkPage2 : Page
    {
        /// <summary>
        /// Guards for the address and mask focus-loss popups: the address handler skips its popup
        /// while invalidSub is set, and the mask handler skips while invalidIP is set. Only the
        /// blank-text branches of those two handlers clear invalidIP.
        /// </summary>
        public static bool invalidIP = false;
        public static bool invalidSub = false;
        /// <summary>
        /// Per-field error flags read by IPvalidation; a true flag blocks Next unless one of
        /// IPvalidation's toggle branches applies. They are static, so their values outlive this
        /// page instance and are shared with any other instance.
        /// </summary>
        public static bool wrongIP = false;
        public static bool wrongSub = false;
        public static bool wrongDGW = false;
        public static bool wrongDns1 = false;
        public static bool wrongDns2 = false;

        /// <summary>
        /// Mirror the IP and DNS toggles and both start true. toggleDHCP feeds IPvalidation's
        /// second branch and gates the address, mask and gateway popups; toggleDNS gates the two
        /// DNS popups.
        /// </summary>
        public static bool toggleDHCP = true;
        public static bool toggleDNS = true;

        /// <summary>
        /// OnPreviewTextInput tests each typed fragment against this pattern.
        /// </summary>
        private static readonly Regex regex = new Regex("^*[0-9\\.]+$"); //regex that matches allowed text

        /// <summary>
        /// Localized strings, taken once when the page is built.
        /// </summary>
        private readonly Rootobject translation = App.Translation;

        /// <summary>
        /// Its completion handler does nothing; the instance is handed out through the static Work
        /// property.
        /// </summary>
        private readonly BackgroundWorker worker = new BackgroundWorker();
        public NetworkPage2()
        {
            // Must run first so the named controls exist before they are published, labelled and
            // filled.
            InitializeComponent();
            // Static handles to this instance's boxes; constructing another page replaces them.
            GetIpTextbox2 = ipTextbox2;
            GetSubnetMask = ipTextboxSubnet2;
            GetDGW2 = ipTextboxDGW2;
            GetDns1P = ipTextboxDns1P;
            GetDns2A = ipTextboxDns2A;
            NetworkHeader.Text = translation.startWizard.setUpNetwork2;
            automaticIP.Content = translation.startWizard.automaticIpSettings;
            ipAddress.Content = translation.startWizard.ipAddress;
            subnet.Content = translation.startWizard.subnetMask;
            defaultGateway.Content = translation.startWizard.gateway;
            automaticDns.Content = translation.startWizard.automaticDnsSettings;
            dns1.Content = translation.startWizard.dns1;
            dns2.Content = translation.startWizard.dns2;

            // Picks the NIC2 illustration for MyModel.ModelName, or hides the tooltip grid.
            ModelIllustrationsNic2();

            // Saved values go in first; LoadNetworkSettings2 then replaces only boxes whose saved
            // value is empty.
            ipTextbox2.Text = Settings.Default.IP2;
            ipTextboxSubnet2.Text = Settings.Default.Sub2;
            ipTextboxDGW2.Text = Settings.Default.DGW2;
            ipTextboxDns1P.Text = Settings.Default.DNSP1;
            ipTextboxDns2A.Text = Settings.Default.DNSA2;
            // Assigning IsChecked raises the Checked or Unchecked handler when the value changes,
            // so the panels, the DHCP flags and Next follow the saved choice.
            IpToggle.IsChecked = Settings.Default.DHCPToggle2;
            DnsToggle.IsChecked = Settings.Default.DNSToggle2;

            LoadNetworkSettings2();

            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            Work = worker;
        }

        /// <summary>
        /// Deserialized wizardData.json content; assigned only when the file reads and parses.
        /// </summary>
        private Rootobject2 GetRootNet { get; set; }
        public static TextBox GetIpTextbox2 { get; set; }
        public static TextBox GetSubnetMask { get; set; }
        public static TextBox GetDGW2 { get; set; }
        public static TextBox GetDns1P { get; set; }
        public static TextBox GetDns2A { get; set; }
        /// <summary>
        /// Set true by the matching Checked handler and false by the matching Unchecked handler.
        /// </summary>
        public static bool GetIpDhcp2 { get; set; }
        public static bool GetDnsDhcp2 { get; set; }
        public static BackgroundWorker Work { get; set; }
        public static Task GetTask { get; set; }

        /// <summary>
        /// Matches by substring: the loop stops at the first key found inside MyModel.ModelName.
        /// For example, a name containing "S1232 Tower" gets the tower picture and caps the tooltip
        /// height at 600. No match, or a blank name, hides tooltipGrid.
        /// </summary>
        private void ModelIllustrationsNic2()
        {
            var illustrations = new Dictionary<string, Uri>()
            {
                { "S1216 Rack", new Uri(@"Pictures\S1216-Rack-Blueprint-NIC2.png", UriKind.Relative) },
                { "S1232 Rack", new Uri(@"Pictures\S1232-Racked-Blueprint-NIC2.png", UriKind.Relative) },
                { "S1232 Tower", new Uri(@"Pictures\S1232-Tower-Blueprint-NIC2-Corner.png", UriKind.Relative) },
                { "S1264", new Uri(@"Pictures\S1264-Blueprint-NIC2.png", UriKind.Relative) },
                { "S1296", new Uri(@"Pictures\S1296-Blueprint-NIC2.png", UriKind.Relative) }
            };

            if (!string.IsNullOrWhiteSpace(MyModel.ModelName))
            {
                var imageFound = false;

                foreach (var illustration in illustrations)
                {
                    if (MyModel.ModelName.Contains(illustration.Key))
                    {
                        nvrTooltip.Source = new BitmapImage(illustration.Value);
                        tooltipNetwork.Padding = new Thickness(0,0,0,0);

                        if (illustration.Key == "S1232 Tower")
                        {
                            tooltipNetwork.MaxHeight = 600;
                        }

                        imageFound = true;
                        break;
                    }
                }

                if (!imageFound)
                {
                    nvrTooltip.Source = null;
                    //Illustrations are only for S10 and S12
                    tooltipGrid.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                //Illustration no longer visible when there is no MyModel.ModelName
                tooltipGrid.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Any failure, such as a missing file, bad JSON or a networks list with fewer than two
        /// entries, is caught and only logged, leaving the boxes with the saved values set in the
        /// constructor.
        /// </summary>
        private void LoadNetworkSettings2()
        {
            try
            {
                // The path is built from the USERPROFILE environment variable plus the fixed Temp
                // location.
                using (var r = new StreamReader(Environment.GetEnvironmentVariable("USERPROFILE") + "\\AppData\\Local\\Temp\\wizardData.json"))
                {
                    var json = r.ReadToEnd();
                    var jss = new JavaScriptSerializer();
                    GetRootNet = jss.Deserialize<Rootobject2>(json);

                    // Index 1 is the second network, matching NIC2; index 0 is not used on this
                    // page.
                    nic2.Text = GetRootNet.networks[1].nic;

                    //here is a list of if-else conditional statement for each network settings: IP, Sub, DGW, DNS
                    UpdateTextBox(ipTextbox2, Settings.Default.IP2, GetRootNet.networks[1].ipAddress);
                    UpdateTextBox(ipTextboxSubnet2, Settings.Default.Sub2, GetRootNet.networks[1].subnetMask);
                    UpdateTextBox(ipTextboxDGW2, Settings.Default.DGW2, GetRootNet.networks[1].gateway); 
                    UpdateTextBox(ipTextboxDns1P, Settings.Default.DNSP1, GetRootNet.networks[1].dns1);
                    UpdateTextBox(ipTextboxDns2A, Settings.Default.DNSA2, GetRootNet.networks[1].dns2);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
            }
        }

        //separate method when you need to update textbox values
        //verifies if settings file value = empty, then loads default file value (usually from Temp/wizardData.json)
        private void UpdateTextBox(TextBox textBox, string settingsValue, string defaultValue)
        {
            if (!string.IsNullOrEmpty(settingsValue))
            {
                textBox.Text = settingsValue;
            }
            else
            {
                textBox.Text = defaultValue;
            }
        }

        // Re-applies the gateway rules without writing the gateway back to Settings.
        private void RecheckGateway()
        {
            var text = ipTextboxDGW2.Text;
            wrongDGW = !string.IsNullOrEmpty(text) && !new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-1][0-9]|22[0-3])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$").IsMatch(text);
            // An empty address or mask marks the gateway wrong even when the gateway box is blank,
            // overriding the result above.
            if (string.IsNullOrEmpty(ipTextbox2.Text) || string.IsNullOrEmpty(ipTextboxSubnet2.Text))
            {
                wrongDGW = true;
            }
            IPvalidation();
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) { }

        /// <summary>
        /// Sets the flag before IPvalidation so its second branch already sees DHCP on. It then
        /// disables the manual address panel and makes the DNS toggle usable. Errors inside the try
        /// block are only logged, so the DNS check at the end still runs.
        /// </summary>
        private void IpToggle_Checked(object sender, RoutedEventArgs e)
        {
            toggleDHCP = true;
            IPvalidation();

            try
            {
                if (IpToggle.IsChecked == true)
                {
                    Console.WriteLine("isChecked = true");
                }
                ipv4Stackpanel.IsEnabled = false;
                DnsToggle.IsEnabled = true;
                automaticDns.IsEnabled = true;
                GetIpDhcp2 = true;

                if (IpToggle.IsChecked == true)
                {
                    // Persisted only when actually checked, so the cast never sees null here.
                    Settings.Default.DHCPToggle2 = (bool)IpToggle.IsChecked;
                }
            }
            catch
            {
                Console.WriteLine("Toggle null error catch");
            }

            // With DHCP on but DNS manual, a secondary server without a primary is refused. Both
            // DNS flags go true, which fails IPvalidation's DHCP branch unless the DNS toggle is
            // also checked.
            if (string.IsNullOrEmpty(ipTextboxDns1P.Text) && !string.IsNullOrEmpty(ipTextboxDns2A.Text))
            {
                wrongDns1 = true;
                wrongDns2 = true; IPvalidation();
                Console.WriteLine("ID:1");
            }
        }

        /// <summary>
        /// Manual addressing forces manual DNS. The DNS toggle is unchecked and locked, which
        /// raises DnsToggle_Unchecked if it was checked, and both panels open for input.
        /// </summary>
        private void IpToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            toggleDHCP = false;
            // Runs while IpToggle is unchecked and toggleDHCP is false, so only the all-flags
            // branch of IPvalidation can enable Next.
            IPvalidation();

            if (IpToggle.IsChecked == false)
            {
                Console.WriteLine("isChecked = false");
            }

            ipv4Stackpanel.IsEnabled = true;
            dnsStackpanel.IsEnabled = true;
            DnsToggle.IsChecked = false;
            DnsToggle.IsEnabled = false;
            automaticDns.IsEnabled = false;
            GetIpDhcp2 = false;

            // A blank address or mask blocks Next at once; for example, unchecking DHCP on a page
            // with empty boxes disables Next.
            if (string.IsNullOrEmpty(ipTextbox2.Text) || string.IsNullOrEmpty(ipTextboxSubnet2.Text))
            {
                wrongIP = true;
                wrongSub = true; IPvalidation();
                Console.WriteLine("ID:2");
            }

            if (IpToggle.IsChecked == false)
            {
                Settings.Default.DHCPToggle2 = (bool)IpToggle.IsChecked;
            }
        }

        /// <summary>
        /// Automatic DNS locks the DNS panel and leaves the DNS flags as they are. IPvalidation's
        /// first branch enables Next whenever both toggles are checked.
        /// </summary>
        private void DnsToggle_Checked(object sender, RoutedEventArgs e)
        {
            toggleDNS = true;
            IPvalidation();

            try
            {
                if (DnsToggle.IsChecked == true)
                {
                    Console.WriteLine("isChecked = true");
                }
                dnsStackpanel.IsEnabled = false;
                GetDnsDhcp2 = true;

                if (DnsToggle.IsChecked == true)
                {
                    Settings.Default.DNSToggle2 = (bool)DnsToggle.IsChecked;
                }

            }
            catch
            {
                Console.WriteLine("Toggle null error catch");
            }

        }

        private void DnsToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            toggleDNS = false;
            IPvalidation();

            if (DnsToggle.IsChecked == false)
            {
                Console.WriteLine("isChecked = false");
            }

            dnsStackpanel.IsEnabled = true;
            GetDnsDhcp2 = false;


            if (DnsToggle.IsChecked == false)
            {
                Settings.Default.DNSToggle2 = (bool)DnsToggle.IsChecked;
            }

            // A blank DNS 1 is first marked wrong...
            if (DnsToggle.IsChecked == false && string.IsNullOrEmpty(ipTextboxDns1P.Text))
            {
                wrongDns1 = true;
                IPvalidation();
                Console.WriteLine("ID:3");
            }

            if (string.IsNullOrEmpty(ipTextboxDns1P.Text) && string.IsNullOrEmpty(ipTextboxDns2A.Text))
            {
                wrongDns1 = false;
                wrongDns2 = false; IPvalidation();
                Console.WriteLine("ID:4");
            }
        }

        private void ipTextbox2_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every edit, so Settings IP2 also stores partial text such as "10.0.".
            Settings.Default.IP2 = ipTextbox2.Text;

            if (new Regex(@"^([0-9]|[0-9][0-9]|[0-9][0-9][0-9])(\.([0-9]|[0-9][0-9]|[0-9][0-9][0-9])){3}$").IsMatch(ipTextbox2.Text))
            {
                if (new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-1][0-9]|22[0-3])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$").IsMatch(ipTextbox2.Text))
                {
                    wrongIP = false;
                    IPvalidation(); Console.WriteLine("ID:5");
                }
                else
                {
                    wrongIP = true;
                    IPvalidation(); Console.WriteLine("ID:6");
                }
            }
            else
            {
                wrongIP = true;
                IPvalidation(); Console.WriteLine("ID:7");
            }



            // A filled DNS 2 with a blank DNS 1 also blocks the address, keeping Next off in
            // manual mode. Once DNS 1 gets text, its handler re-runs this one, which then clears
            // the hold if the address is valid.
            if (!string.IsNullOrEmpty(ipTextboxDns2A.Text) && string.IsNullOrEmpty(ipTextboxDns1P.Text) && !string.IsNullOrEmpty(ipTextbox2.Text))
            {
                wrongIP = true;
                IPvalidation(); Console.WriteLine("ID:9");
            }

            // Gateway validity depends on the address being filled, so it is re-derived after
            // every address change.
            RecheckGateway();
        }

        private void ipTextboxSubnet2_TextChanged(object sender, TextChangedEventArgs e)
        {
            Settings.Default.Sub2 = ipTextboxSubnet2.Text;

            if (new Regex(@"^([0-9]|[0-9][0-9]|[0-9][0-9][0-9])(\.([0-9]|[0-9][0-9]|[0-9][0-9][0-9])){3}$").IsMatch(ipTextboxSubnet2.Text))
            {
                if (new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$").IsMatch(ipTextboxSubnet2.Text))
                {
                    wrongSub = false;
                    // With wrongSub just cleared, IPvalidation runs here only if the address is
                    // also valid; otherwise RecheckGateway at the end refreshes Next.
                    if (!wrongSub && !wrongIP) { wrongSub = false; IPvalidation(); Console.WriteLine("ID:10"); }
                }
                else
                {
                    wrongSub = true;
                    IPvalidation(); Console.WriteLine("ID:11");
                    if (wrongSub || wrongIP || string.IsNullOrEmpty(ipTextboxSubnet2.Text))
                    {
                        wrongSub = true;
                        IPvalidation(); Console.WriteLine("ID:12");
                    }
                }
            }
            else
            {
                wrongSub = true;
                IPvalidation(); Console.WriteLine("ID:13");
            }

            // A valid address and mask with a blank gateway and blank DNS 1 clears the gateway and
            // DNS 1 flags, so address and mask alone can enable Next.
            if (wrongSub == false && wrongIP == false && string.IsNullOrEmpty(ipTextboxDGW2.Text) && string.IsNullOrEmpty(ipTextboxDns1P.Text))
            {
                wrongIP = false;
                wrongDGW = false;
                wrongDns1 = false; IPvalidation(); Console.WriteLine("ID:14.1");
            }

            // Runs after the clearing above, so a blank address or mask still sets wrongSub.
            if (string.IsNullOrEmpty(ipTextbox2.Text) || string.IsNullOrEmpty(ipTextboxSubnet2.Text))
            {
                wrongSub = true;
                IPvalidation(); Console.WriteLine("ID:14");
            }

            // Same secondary-without-primary hold as in the address handler, applied to the mask.
            if (!string.IsNullOrEmpty(ipTextboxDns2A.Text) && string.IsNullOrEmpty(ipTextboxDns1P.Text) && !string.IsNullOrEmpty(ipTextboxSubnet2.Text))
            {
                wrongSub = true;
                IPvalidation(); Console.WriteLine("ID:15");
            }

            // Re-derives wrongDGW from the gateway text and the current address and mask, then
            // refreshes Next.
            RecheckGateway();
        }

        private void ipTextboxDGW2_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Saved on every edit, including partial or blank text.
            Settings.Default.DGW2 = ipTextboxDGW2.Text;

            if (new Regex(@"^([0-9]|[0-9][0-9]|[0-9][0-9][0-9])(\.([0-9]|[0-9][0-9]|[0-9][0-9][0-9])){3}$").IsMatch(ipTextboxDGW2.Text))
            {
                // Uses the same 1–223 first-octet rule as the address and RecheckGateway.
                if (new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-1][0-9]|22[0-3])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$").IsMatch(ipTextboxDGW2.Text))
                {
                    wrongDGW = false;
                    IPvalidation(); Console.WriteLine("ID:16");
                }
                else
                {
                    wrongDGW = true;
                    IPvalidation(); Console.WriteLine("ID:17");
                }
            }
            else
            {
                wrongDGW = true;
                IPvalidation(); Console.WriteLine("ID:18");
            }

            // A blank gateway is optional: this clears the flag that the failed shape test just
            // set.
            if (string.IsNullOrEmpty(ipTextboxDGW2.Text))
            {
                wrongDGW = false;
                IPvalidation(); Console.WriteLine("ID:19");
            }

            // Checked last so a blank address or mask overrides that; for example, a gateway of ""
            // with an address of "" leaves wrongDGW true.
            if (string.IsNullOrEmpty(ipTextbox2.Text) || string.IsNullOrEmpty(ipTextboxSubnet2.Text))
            {
                wrongDGW = true;
                IPvalidation(); Console.WriteLine("ID:20");
            }
        }

        private void ipTextboxDns1P_TextChanged(object sender, TextChangedEventArgs e)
        {
            Settings.Default.DNSP1 = ipTextboxDns1P.Text;

            // DNS 1 follows the address rules, so its first octet must be 1–223.
            if (new Regex(@"^([0-9]|[0-9][0-9]|[0-9][0-9][0-9])(\.([0-9]|[0-9][0-9]|[0-9][0-9][0-9])){3}$").IsMatch(ipTextboxDns1P.Text))
            {
                if (new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-1][0-9]|22[0-3])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$").IsMatch(ipTextboxDns1P.Text))
                {
                    wrongDns1 = false;
                    IPvalidation(); Console.WriteLine("ID:21");
                }
                else
                {
                    wrongDns1 = true;
                    IPvalidation(); Console.WriteLine("ID:22");
                }
            }
            else
            {
                wrongDns1 = true;
                IPvalidation(); Console.WriteLine("ID:23");
            }

            // DNS 2 is re-tested here only when it has the dotted shape. Otherwise its flag keeps
            // the value from its own handler, such as the secondary-without-primary hold.
            if (new Regex(@"^([0-9]|[0-9][0-9]|[0-9][0-9][0-9])(\.([0-9]|[0-9][0-9]|[0-9][0-9][0-9])){3}$").IsMatch(ipTextboxDns2A.Text))
            {
                if (new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-1][0-9]|22[0-3])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$").IsMatch(ipTextboxDns2A.Text))
                {
                    wrongDns2 = false;
                    IPvalidation(); Console.WriteLine("ID:27.1");
                }
                else
                {
                    wrongDns2 = true;
                    IPvalidation(); Console.WriteLine("ID:28.1");
                }
            }

            // The flag is already false on this path, so this only refreshes Next.
            if (wrongDns1 == false)
            {
                if (IpToggle.IsChecked == true)
                {
                    if (DnsToggle.IsChecked == false)
                    {
                        wrongDns1 = false;
                        IPvalidation(); Console.WriteLine("ID:25");
                    }
                }
            }

            // Two blank DNS boxes are accepted: wrongDns1 is cleared even though the empty text
            // failed the shape test above.
            if (string.IsNullOrEmpty(ipTextboxDns1P.Text) && string.IsNullOrEmpty(ipTextboxDns2A.Text))
            {
                wrongDns1 = false;
                IPvalidation(); Console.WriteLine("ID:26");
            }

            // Address and mask are re-checked, since their flags also depend on DNS 1 being filled.
            if (!string.IsNullOrEmpty(ipTextboxDns1P.Text))
            {
                // The handlers ignore sender and e, so null arguments work. They also write IP2
                // and Sub2 back unchanged and re-run RecheckGateway.
                ipTextbox2_TextChanged(null, null);
                ipTextboxSubnet2_TextChanged(null, null);
            }
        }

        private void ipTextboxDns2A_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Saved on every edit, including partial or blank text.
            Settings.Default.DNSA2 = ipTextboxDns2A.Text;

            if (new Regex(@"^([0-9]|[0-9][0-9]|[0-9][0-9][0-9])(\.([0-9]|[0-9][0-9]|[0-9][0-9][0-9])){3}$").IsMatch(ipTextboxDns2A.Text))
            {
                if (new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-1][0-9]|22[0-3])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$").IsMatch(ipTextboxDns2A.Text))
                {
                    wrongDns2 = false;
                    IPvalidation(); Console.WriteLine("ID:27");
                }
                else
                {
                    wrongDns2 = true;
                    IPvalidation(); Console.WriteLine("ID:28");
                }
            }
            else
            {
                wrongDns2 = true;
                IPvalidation(); Console.WriteLine("ID:29");
            }

            // A blank DNS 2 is optional.
            if (string.IsNullOrEmpty(ipTextboxDns2A.Text))
            {
                wrongDns2 = false;
                IPvalidation(); Console.WriteLine("ID:30");
            }

            if (!string.IsNullOrEmpty(ipTextboxDns2A.Text) && string.IsNullOrEmpty(ipTextboxDns1P.Text))
            {
                wrongDns2 = true;
                IPvalidation(); Console.WriteLine("ID:32");
            }
        }

        /// <summary>
        /// As a Page override, this sees typed text for every box on the page, because the preview
        /// event tunnels through the page before reaching the focused box. Marking the event
        /// handled keeps the characters out of the box, and the base call still runs.
        /// </summary>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            if (!regex.IsMatch(e.Text))
            {
                e.Handled = true;       // Invalid character
            }
            base.OnPreviewTextInput(e);
        }

        private void IPvalidation()
        {
            try
            {
                if (IpToggle.IsChecked == true && DnsToggle.IsChecked == true)
                {
                    Navigation.GetNext.IsEnabled = true;
                    Console.WriteLine("ID:33");
                }

                else if (toggleDHCP == true && wrongDns1 == false && wrongDns2 == false)
                {
                    Navigation.GetNext.IsEnabled = true;
                    Console.WriteLine("ID:34");
                }
                else if (wrongIP == false && wrongSub == false && wrongDGW == false && wrongDns1 == false && wrongDns2 == false)
                {
                    Navigation.GetNext.IsEnabled = true;
                    Console.WriteLine("ID:35");
                }
                else
                {
                    // Logs every flag so the one blocking Next shows in console output.
                    Console.WriteLine("ID:Disable");
                    Console.WriteLine("IP " + wrongIP);
                    Console.WriteLine("Sub " + wrongSub);
                    Console.WriteLine("DGW " + wrongDGW);
                    Console.WriteLine("DNS1 " + wrongDns1);
                    Console.WriteLine("DNS2 " + wrongDns2);
                    Navigation.GetNext.IsEnabled = false;
                }

            }
            catch (Exception) { }
        }



        /// <summary>
        /// Declared async void so the 100 ms pause does not block the UI thread; the checks after
        /// it read Next and the text as they stand once the pause ends. It acts only in manual mode
        /// with Next disabled, and only while invalidSub is false.
        /// </summary>
        private async void ipTextbox2_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!invalidSub)
            {
                await Task.Delay(100);

                if (toggleDHCP == false)
                {
                    if (Navigation.GetNext.IsEnabled == false)
                    {
                        // A valid address only refreshes Next, a blank one clears invalidIP
                        // without a popup, and anything else gets the modal ErrorPopUpIP.
                        if(new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-1][0-9]|22[0-3])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$").IsMatch(ipTextbox2.Text))
                        {
                            IPvalidation();
                        }
                        else if (ipTextbox2.Text.Trim() == string.Empty)
                        {
                            invalidIP = false;
                        }
                        else
                        {
                            IPvalidation();
                            // ShowDialog blocks until the popup closes; focus then returns to this
                            // box with all its text selected, so typing replaces it.
                            new Window
                            {
                                Width = 420,
                                Height = 180,
                                Margin = new Thickness(10),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                ResizeMode = ResizeMode.NoResize,
                                WindowStyle = WindowStyle.None,
                                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                                AllowsTransparency = true,
                                Background = Brushes.Transparent,
                                ShowInTaskbar = false,
                                Content = new ErrorPopUpIP()
                            }.ShowDialog();

                            ipTextbox2.Focusable = true;
                            Keyboard.Focus(ipTextbox2);
                            ipTextbox2.Focus();
                            ipTextbox2.SelectionStart = 0;
                            ipTextbox2.SelectionLength = ipTextbox2.Text.Length;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Mirrors the address handler, gated by invalidIP and using the mask range; a blank mask
        /// clears invalidIP without a popup.
        /// </summary>
        private async void ipTextboxSubnet2_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!invalidIP)
            {
                await Task.Delay(100);

                if (toggleDHCP == false)
                {
                    if (Navigation.GetNext.IsEnabled == false)
                    {
                        if (new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$").IsMatch(ipTextboxSubnet2.Text))
                        {
                            IPvalidation();
                        }
                        else if(ipTextboxSubnet2.Text.Trim() == string.Empty)
                        {
                            invalidIP = false;
                        }
                        else
                        {
                            IPvalidation();
                            new Window
                            {
                                Width = 420,
                                Height = 180,
                                Margin = new Thickness(10),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                ResizeMode = ResizeMode.NoResize,
                                WindowStyle = WindowStyle.None,
                                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                                AllowsTransparency = true,
                                Background = Brushes.Transparent,
                                ShowInTaskbar = false,
                                Content = new ErrorPopUpIP()
                            }.ShowDialog();

                            ipTextboxSubnet2.Focusable = true;
                            Keyboard.Focus(ipTextboxSubnet2);
                            ipTextboxSubnet2.Focus();
                            ipTextboxSubnet2.SelectionStart = 0;
                            ipTextboxSubnet2.SelectionLength = ipTextboxSubnet2.Text.Length;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Not gated by the invalid* flags. A blank gateway, or one whose first octet is 1–255 and
        /// others 0–255, gets no popup.
        /// </summary>
        private async void ipTextboxDGW2_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            await Task.Delay(100);

            if (toggleDHCP == false)
            {
                if (Navigation.GetNext.IsEnabled == false)
                {
                    if (new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$").IsMatch(ipTextboxDGW2.Text) || ipTextboxDGW2.Text.Trim() == string.Empty)
                    {
                        IPvalidation();
                    }
                    else
                    {
                        IPvalidation();
                        new Window
                        {
                            Width = 420,
                            Height = 180,
                            Margin = new Thickness(10),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            ResizeMode = ResizeMode.NoResize,
                            WindowStyle = WindowStyle.None,
                            WindowStartupLocation = WindowStartupLocation.CenterScreen,
                            AllowsTransparency = true,
                            Background = Brushes.Transparent,
                            ShowInTaskbar = false,
                            Content = new ErrorPopUpIP()
                        }.ShowDialog();

                        ipTextboxDGW2.Focusable = true;
                        Keyboard.Focus(ipTextboxDGW2);
                        ipTextboxDGW2.Focus();
                        ipTextboxDGW2.SelectionStart = 0;
                        ipTextboxDGW2.SelectionLength = ipTextboxDGW2.Text.Length;
                    }
                }
            }
        }

        /// <summary>
        /// Gated by toggleDNS instead of toggleDHCP, so it acts only while DNS is manual and Next
        /// is disabled; a blank box gets no popup.
        /// </summary>
        private async void ipTextboxDns1P_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            await Task.Delay(100);

            if (toggleDNS == false)
            {
                if (Navigation.GetNext.IsEnabled == false)
                {
                    if (new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$").IsMatch(ipTextboxDns1P.Text) || ipTextboxDns1P.Text.Trim() == string.Empty)
                    {
                        IPvalidation();
                    }
                    else
                    {
                        IPvalidation();
                        new Window
                        {
                            Width = 420,
                            Height = 180,
                            Margin = new Thickness(10),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            ResizeMode = ResizeMode.NoResize,
                            WindowStyle = WindowStyle.None,
                            WindowStartupLocation = WindowStartupLocation.CenterScreen,
                            AllowsTransparency = true,
                            Background = Brushes.Transparent,
                            ShowInTaskbar = false,
                            Content = new ErrorPopUpIP()
                        }.ShowDialog();

                        ipTextboxDns1P.Focusable = true;
                        Keyboard.Focus(ipTextboxDns1P);
                        ipTextboxDns1P.Focus();
                        ipTextboxDns1P.SelectionStart = 0;
                        ipTextboxDns1P.SelectionLength = ipTextboxDns1P.Text.Length;
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the DNS 1 handler, applied to the secondary server box.
        /// </summary>
        private async void ipTextboxDns2A_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            await Task.Delay(100);

            if (toggleDNS == false)
            {
                if (Navigation.GetNext.IsEnabled == false)
                {
                    if (new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$").IsMatch(ipTextboxDns2A.Text) || ipTextboxDns2A.Text.Trim() == string.Empty)
                    {
                        IPvalidation();
                    }
                    else
                    {
                        IPvalidation();
                        new Window
                        {
                            Width = 420,
                            Height = 180,
                            Margin = new Thickness(10),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            ResizeMode = ResizeMode.NoResize,
                            WindowStyle = WindowStyle.None,
                            WindowStartupLocation = WindowStartupLocation.CenterScreen,
                            AllowsTransparency = true,
                            Background = Brushes.Transparent,
                            ShowInTaskbar = false,
                            Content = new ErrorPopUpIP()
                        }.ShowDialog();

                        ipTextboxDns2A.Focusable = true;
                        Keyboard.Focus(ipTextboxDns2A);
                        ipTextboxDns2A.Focus();
                        ipTextboxDns2A.SelectionStart = 0;
                        ipTextboxDns2A.SelectionLength = ipTextboxDns2A.Text.Length;
                    }
                }
            }
        }
    }
}
