using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Utils;
using ZalroRia.Wizard.Interfaces;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Application = System.Windows.Application;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Point = System.Windows.Point;

namespace ZalroRia.Wizard.Pages
{
    public partial class NetworkPage : Page, IValidatablePage, IDataCommitter, INotifyPropertyChanged
    {
        private readonly WizardData _wizardData;
        private bool _isNicActive;
        private bool _isDhcpEnabled;
        private bool _isDnsAuto;
        private bool _isIpValid;
        private bool _isSubnetValid;
        private bool _isDefaultGatewayValid;
        private bool _isDns1Valid;
        private bool _isDns2Valid;
        private readonly NicProperties _currentNicProperty;
        private bool _isContentChangedLocal;

        private NetworkInterface _currentNetworkInterface;
        private SolidColorBrush _networkStatusColor;

        /// <summary>
        /// Allows only digits and dots to be typed.
        /// </summary>
        private static readonly Regex keyStrikeValidationRegex = new Regex("^[0-9\\.]$");

        // Referencja do obiektu tłumaczeń dla łatwego dostępu
        private readonly Translations translation = AppInfo.Translation;

        /// <summary>
        /// Recomputed on every read; no value is cached.
        /// </summary>
        public bool AreInputsValid => ValidateInputs();

        public event EventHandler InputValidityChanged;
        /// <summary>
        /// Starts true, so the first check that finds the form invalid raises InputValidityChanged.
        /// </summary>
        private bool _lastValidityState = true;

        /// <summary>
        /// Dictionary to store the initial text values of various textboxes.
        /// This is used to track if the content has changed.
        /// </summary>
        private readonly Dictionary<string, string> _initialValues = new Dictionary<string, string>();

        /// <summary>
        /// Event that is raised when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">Name of the property that changed.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Color of NetworkInterfaceStatus.
        /// </summary>
        public SolidColorBrush NetworkStatusColor
        {
            get => _networkStatusColor;
            set
            {
                // This is a reference comparison, so assigning the same resource brush again
                // raises no notification.
                if (_networkStatusColor != value)
                {
                    _networkStatusColor = value;
                    OnPropertyChanged(nameof(NetworkStatusColor));
                }
            }
        }

        /// <summary>
        /// Represents a page in the NetworkPage wizard.
        /// </summary>
        public NetworkPage(WizardData wizardData, NicProperties nicProperty)
        {
            _wizardData = wizardData;
            _currentNicProperty = nicProperty;

            ///Main InitializeComponent method.
            InitializeComponent();

            ///Sets the DataContext of the page to the current instance.
            DataContext = this;

            ///This method takes the .webp illustrations and sets them as the source of the NvrTooltip control image,
            ///and the padding and max height of the TooltipNetwork control and the visibility of the TooltipGrid control.
            ModelIllustrations();

            ///Load the network settings when data is loaded.
            Loaded += NetworkPage_Loaded;
            Unloaded += NetworkPage_Unloaded;
            // Runs before Loaded, with every flag false and the fields as InitializeComponent left
            // them. This sets the baseline that later checks compare against.
            CheckAndUpdateValidityState();

            #region TRANSLATIONS
            /// HEADER
            NetworkHeader.Text = translation.Wizard.SetUpNetwork;

            /// EXAMPLES & TOOLTIPS
            NetworkSetupExamples.Text = translation.Wizard.NetworkSetupExamples;
            NetworkSetupExamplesTooltip.Text = translation.Wizard.NetworkSetupExamplesTooltip;

            /// LEFT SIDE - IP
            AutomaticIP.Content = translation.Wizard.AutomaticIpSettings;
            IpAddress.Content = translation.Wizard.IpAddress;
            Subnet.Content = translation.Wizard.SubnetMask;
            DefaultGateway.Content = translation.Wizard.Gateway;

            /// RIGHT SIDE - DNS
            AutomaticDns.Content = translation.Wizard.AutomaticDnsSettings;
            Dns1.Content = translation.SwitchDashBoard.PrimaryDns;
            Dns2.Content = translation.SwitchDashBoard.SecondaryDns;

            /// FOOT
            RecommendStaticIP.Text = translation.Wizard.RecommendStaticIP;
            #endregion
        }

        private void NetworkPage_Loaded(object sender, RoutedEventArgs e)
        {
            ///Subscribe to network address change events.
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

            /// Select the NIC to load settings for
            string nicNameToLoad = SelectNicToLoad();

            // Check if there is existing data for the selected NIC
            NetworkSettings networkData = _wizardData.NetworkSettingsList
                .FirstOrDefault(ns => ns.NicName == nicNameToLoad);

            //show or hide button for checking network topology
            NetworkTopologyHyperlink.Visibility = NvrModel.HasManagedSwitch ? Visibility.Visible : Visibility.Collapsed;

            // Load settings based on whether data exists
            if (networkData != null && networkData.IsContentChanged)
            {
                LoadDataFromWizardData(networkData);
            }
            else
            {
                LoadNetworkSettings(nicNameToLoad);
            }

            ///Update the UI based on the network interface status.
            if (_currentNetworkInterface is not null)
            {
                UpdateNetworkStatusIndicator(_currentNetworkInterface.Name);
            }
            else
            {
                UpdateNetworkUI(false);
            }

            CheckAndUpdateValidityState();
        }

        /// <summary>
        /// Picks the NIC in this order. First, whichever of NicNameParacore and NicNameParaquant
        /// exists on this machine. Else the first of them that is not blank, even if absent. Else
        /// the first saved entry's NicName. Else null, which makes GetNetworkInterfaceByName take
        /// the first active adapter.
        /// </summary>
        private string SelectNicToLoad()
        {
            // Create a list of NIC names to check for availability
            var nicsToCheck = new List<string> { _currentNicProperty.NicNameParacore, _currentNicProperty.NicNameParaquant };

            // Find the first NIC that is not null or whitespace and exists in the system
            var availableNic = nicsToCheck
                .Where(name => !string.IsNullOrWhiteSpace(name) && NetworkInterfaceExists(name))
                .Select(name => name)
                .FirstOrDefault();

            // If an available NIC is found, return it
            if (availableNic is not null)
            {
                return availableNic;
            }

            // If none of the specified NICs are found, return the first non-empty NIC name from the list
            if (nicsToCheck.Any(name => !string.IsNullOrWhiteSpace(name)))
            {
                return nicsToCheck.First(name => !string.IsNullOrWhiteSpace(name));
            }

            // Select any NIC name from the saved NetworkSettingsList if no NICs are specified or found
            var existingNicName = _wizardData.NetworkSettingsList.FirstOrDefault()?.NicName;
            if (!string.IsNullOrEmpty(existingNicName))
            {
                return existingNicName;
            }

            // If no NIC is specified, return null
            return null;
        }

        /// <summary>
        /// Helper method to check if a network interface exists based on its name.
        /// </summary>
        private static bool NetworkInterfaceExists(string nicName)
        {
            // The name match ignores case. Unlike GetNetworkInterfaceByName, it also includes
            // tunnel and loopback adapters.
            return NetworkInterface.GetAllNetworkInterfaces().Any(nic => nic.Name.Equals(nicName, StringComparison.OrdinalIgnoreCase));
        }

        private void OpenNetworkTopology_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(PopupService.ShowNetworkTopologyControl);
        }

        /// <summary>
        /// Loads the network settings for the specified network interface.
        /// </summary>
        /// <param name="nicName">The name of the network interface.</param>
        public void LoadNetworkSettings(string nicName)
        {
            ///Get the network interface based on the provided name.
            _currentNetworkInterface = GetNetworkInterfaceByName(nicName);

            // If the adapter is not found, the fields, flags and _initialValues are left as they
            // were.
            if (_currentNetworkInterface != null)
            {
                ///Get the IP properties of the network interface.
                IPInterfaceProperties ipProperties = _currentNetworkInterface.GetIPProperties();

                ///Check if DHCP is enabled for the network interface.
                _isDhcpEnabled = ipProperties.GetIPv4Properties().IsDhcpEnabled;

                ///Get the unicast addresses (IPv4 address and subnet mask) assigned to the network interface.
                IPAddress ipAddress = null;
                IPAddress subnetMask = null;
                IPAddress defaultGateway = null;
                IPAddress[] dnsAddresses = Array.Empty<IPAddress>();

                foreach (var unicastAddress in ipProperties.UnicastAddresses)
                {
                    // Only the first IPv4 unicast address and its mask are shown. IPv6 and any
                    // further IPv4 addresses are ignored.
                    if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork) // IPv4 check
                    {
                        ipAddress = unicastAddress.Address;
                        subnetMask = unicastAddress.IPv4Mask;
                        break; // Only using the first valid IPv4 unicast address
                    }
                }

                ///Get the default gateway and DNS server addresses for the network interface.
                defaultGateway = ipProperties.GatewayAddresses.FirstOrDefault()?.Address;
                // Only IPv4 DNS servers are kept. The first two fill the primary and secondary
                // fields, and the rest are dropped. The gateway above takes the first entry
                // without filtering by family.
                dnsAddresses = ipProperties.DnsAddresses.Where(address => address.AddressFamily == AddressFamily.InterNetwork).ToArray();

                if (_isDhcpEnabled)
                {
                    // The registry is read only with DHCP on. A static address always means manual
                    // DNS.
                    _isDnsAuto = DetermineDnsAutoFromRegistry(_currentNetworkInterface.Id);
                }
                else { _isDnsAuto = false; }

                NicHeader.Text = _currentNetworkInterface.Name;


                ///Update the UI elements with the retrieved network settings.
                UpdateTextBox(IpAddressTextBox, ipAddress?.ToString());
                UpdateTextBox(SubnetMaskTextBox, subnetMask?.ToString());
                UpdateTextBox(DefaultGatewayTextBox, defaultGateway?.ToString());
                UpdateTextBox(PrimaryDnsTextBox, dnsAddresses.Length > 0 ? dnsAddresses[0]?.ToString() : null);
                UpdateTextBox(SecondaryDnsTextBox, dnsAddresses.Length > 1 ? dnsAddresses[1]?.ToString() : null);


                // The address and mask are required. An empty gateway or DNS field counts as
                // valid.
                _isIpValid = IsValidIPAddress(IpAddressTextBox.Text);
                _isSubnetValid = IsValidSubnet(SubnetMaskTextBox.Text);
                _isDefaultGatewayValid = string.IsNullOrWhiteSpace(DefaultGatewayTextBox.Text) ||
                    IsValidIPAddress(DefaultGatewayTextBox.Text);
                _isDns1Valid = string.IsNullOrWhiteSpace(PrimaryDnsTextBox.Text) ||
                    IsValidIPAddress(PrimaryDnsTextBox.Text);
                _isDns2Valid = string.IsNullOrWhiteSpace(SecondaryDnsTextBox.Text) ||
                    IsValidIPAddress(SecondaryDnsTextBox.Text);


                DhcpToggleSwitch.IsChecked = _isDhcpEnabled;

                // Automatic DNS is offered only with DHCP on.
                AutoDnsToggleSwitch.IsEnabled = _isDhcpEnabled;
                AutoDnsToggleSwitch.IsChecked = _isDnsAuto;

                // Store initial values
                _initialValues["IpAddressTextBox"] = IpAddressTextBox.Text;
                _initialValues["SubnetMaskTextBox"] = SubnetMaskTextBox.Text;
                _initialValues["DefaultGatewayTextBox"] = DefaultGatewayTextBox.Text;
                _initialValues["PrimaryDnsTextBox"] = PrimaryDnsTextBox.Text;
                _initialValues["SecondaryDnsTextBox"] = SecondaryDnsTextBox.Text;
                ///store initial values of ToggleSwitches as strings
                _initialValues["DhcpToggleSwitch"] = DhcpToggleSwitch.IsChecked.ToString();
                _initialValues["AutoDnsToggleSwitch"] = AutoDnsToggleSwitch.IsChecked.ToString();
            }
        }

        private static bool DetermineDnsAutoFromRegistry(string interfaceId)
        {
            // Registry.GetValue returns null when the interface key is missing, and the given
            // empty default when NameServer is absent. An empty NameServer means no DNS servers
            // were set by hand.
            var dnsServer = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + interfaceId, "NameServer", "");

            //dnsServer will be null or empty if the interface is set to automatic DNS
            return string.IsNullOrEmpty(dnsServer);
        }

        /// <summary>
        /// Gets the network interface with the specified name.
        /// </summary>
        /// <param name="nicName">The name of the network interface.</param>
        /// <returns>The network interface with the specified name.</returns>
        public static NetworkInterface GetNetworkInterfaceByName(string nicName)
        {
            // Tunnel and loopback adapters are skipped even when their name is asked for, so such
            // a name yields null. With a blank name, the first adapter that is Up, in system
            // enumeration order, is returned.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                ///Ignore VPN and Loopback interfaces
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                /// If a specific NIC name is given, return the NIC if it matches, otherwise search for any active NIC
                if (!string.IsNullOrWhiteSpace(nicName))
                {
                    if (nic.Name.Equals(nicName, StringComparison.OrdinalIgnoreCase))
                    {
                        return nic;
                    }
                }

                /// If no specific NIC name is given, return the first active NIC
                else
                {
                    if (nic.OperationalStatus == OperationalStatus.Up)
                    {
                        return nic;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Loads network settings from WizardData into the UI elements.
        /// </summary>
        /// <param name="existingNetworkData">NetworkSettings object containing network settings data to be loaded into the UI.</param>
        private void LoadDataFromWizardData(NetworkSettings existingNetworkData)
        {
            _currentNetworkInterface = GetNetworkInterfaceByName(existingNetworkData.NicName);
            IpAddressTextBox.Text = existingNetworkData.IpAddress;
            SubnetMaskTextBox.Text = existingNetworkData.SubnetMask;
            DefaultGatewayTextBox.Text = existingNetworkData.DefaultGateway;
            PrimaryDnsTextBox.Text = existingNetworkData.Dns1;
            SecondaryDnsTextBox.Text = existingNetworkData.Dns2;
            DhcpToggleSwitch.IsChecked = existingNetworkData.IsDhcpEnabled;
            AutoDnsToggleSwitch.IsChecked = existingNetworkData.IsDnsAuto;
            NicHeader.Text = existingNetworkData.NicName;
        }

        private static void UpdateTextBox(TextBox textBox, string textBoxValue)
        {
            textBox.Text = textBoxValue;
        }

        /// <summary>
        /// Loads an illustration of the selected NVR for the current NIC into the tooltip. <br />
        /// If no model or illustration is available, the tooltip is hidden.
        /// </summary>
        private void ModelIllustrations()
        {
            if (!string.IsNullOrWhiteSpace(NvrModel.ModelName))
            {

                // Without a model name or a tooltip image, the whole left column is hidden.
                if (_currentNicProperty != null && _currentNicProperty.TooltipUri is not null)
                {
                    ///Sets the path of the WebP image file to be displayed in the NvrTooltip control.
                    NvrTooltip.Source = new BitmapImage(_currentNicProperty.TooltipUri);
                    TooltipNetwork.Padding = new Thickness(0);

                    ///Checks if NVR model is a special case that needs specific adjustment.
                    if (NvrModel.ModelName.Contains("S1216 Tower") || NvrModel.ModelName.Contains("S1232 Tower"))
                    {
                        // Model names are matched by case-sensitive substring.
                        TooltipNetwork.MaxHeight = 600;
                    }
                }
                else
                {
                    NvrTooltip.Source = null;
                    TooltipGrid.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                NvrTooltip.Source = null;
                TooltipGrid.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Will toggle the UI elements based on the NetworkInterfaceStatus.
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="e">The event arguments.</param>
        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            // Select the NIC to load settings for
            string nicNameToLoad = SelectNicToLoad();
            _currentNetworkInterface = GetNetworkInterfaceByName(nicNameToLoad);

            // NetworkAddressChanged is raised on a thread-pool thread, so every control and brush
            // update is marshalled to the UI thread. The NIC lookup above runs on that background
            // thread before marshalling.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_currentNetworkInterface != null)
                {
                    UpdateNetworkStatusIndicator(_currentNetworkInterface.Name);
                    UpdateNetworkUI(true);
                }
                else
                {
                    UpdateNetworkUI(false);
                    UpdateNetworkStatusIndicator(null);
                }
            });
        }

        /// <summary>
        /// Toggles the UI Elements.
        /// </summary>
        /// <param name="isEnabled"></param>
        private void UpdateNetworkUI(bool isEnabled)
        {
            IpAddressTextBox.IsEnabled = isEnabled;
            SubnetMaskTextBox.IsEnabled = isEnabled;
            DefaultGatewayTextBox.IsEnabled = isEnabled;
            PrimaryDnsTextBox.IsEnabled = isEnabled;
            SecondaryDnsTextBox.IsEnabled = isEnabled;
            DhcpToggleSwitch.IsEnabled = isEnabled;
            AutoDnsToggleSwitch.IsEnabled = isEnabled;


            if (isEnabled)
            {
                NicHeader.Text = _currentNetworkInterface.Name;

                _isIpValid = IsValidIPAddress(IpAddressTextBox.Text);
                _isSubnetValid = IsValidSubnet(SubnetMaskTextBox.Text);
                _isDefaultGatewayValid = string.IsNullOrWhiteSpace(DefaultGatewayTextBox.Text) ||
                    IsValidIPAddress(DefaultGatewayTextBox.Text);
                _isDns1Valid = string.IsNullOrWhiteSpace(PrimaryDnsTextBox.Text) ||
                    IsValidIPAddress(PrimaryDnsTextBox.Text);
                _isDns2Valid = string.IsNullOrWhiteSpace(SecondaryDnsTextBox.Text) ||
                    IsValidIPAddress(SecondaryDnsTextBox.Text);
            }
            else
            {
                // isEnabled is false here, so every flag becomes true. Fields the user cannot edit
                // don't count as invalid when no adapter is found.
                _isIpValid = !isEnabled;
                _isSubnetValid = !isEnabled;
                _isDefaultGatewayValid = !isEnabled;
                _isDns1Valid = !isEnabled;
                _isDns2Valid = !isEnabled;

                // This status text is set only when no adapter is found; otherwise
                // UpdateNetworkStatusIndicator writes it.
                NetworkStatusText.Text = "(" + translation.Wizard.NoNic + ")";
                NicHeader.Text = "";
            }
        }

        private void UpdateNetworkStatusIndicator(string nicName)
        {
            if (nicName == null)
            {
                // With no adapter, the disabled border brush is used and the status text is not
                // touched here.
                NetworkStatusColor = (SolidColorBrush)FindResource("Telvonex.Brushes.Button.Border.Disabled");
                _isNicActive = false;
                return;
            }

            OperationalStatus status = GetNicOperationalStatus(nicName);

            // Kolory statusu jako Color
            SolidColorBrush colorActive = (SolidColorBrush)FindResource("ActiveColorBrush");
            SolidColorBrush colorInactive = (SolidColorBrush)FindResource("InactiveColorBrush");

            // Ustawienie statusu
            NetworkStatusColor = status == OperationalStatus.Up ? colorActive : colorInactive;
            _isNicActive = status == OperationalStatus.Up;
            // The label follows the chosen brush, compared by colour value with ActiveColorBrush.
            NetworkStatusText.Text = NetworkStatusColor.Color == ((SolidColorBrush)FindResource("ActiveColorBrush")).Color
                ? "(" + translation.Wizard.Active + ")"
                : "(" + translation.Wizard.Inactive + ")";
        }

        private static OperationalStatus GetNicOperationalStatus(string nicName)
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.Name.Equals(nicName, StringComparison.OrdinalIgnoreCase))
                {
                    return adapter.OperationalStatus;
                }
            }
            // An adapter that is not found reports Unknown, which shows as inactive.
            return OperationalStatus.Unknown;
        }

        /// <summary>
        /// Main method for validating inputs in the network adapter settings.
        /// </summary>
        /// <returns>true if all inputs are valid, otherwise false.</returns>
        public bool ValidateInputs()
        {
            // If DHCP for IP is enabled
            if (_isDhcpEnabled)
            {
                // If DNS is set to auto or both DNS fields are empty
                if (_isDnsAuto || (string.IsNullOrWhiteSpace(PrimaryDnsTextBox.Text) && string.IsNullOrWhiteSpace(SecondaryDnsTextBox.Text)))
                {
                    // DHCP with automatic DNS, or with no manual DNS at all, has nothing typed
                    // that needs checking.
                    return true;
                }
            }

            // If DHCP for IP is enabled and DNS primary is valid
            if (_isDhcpEnabled && _isDns1Valid && (_isDns2Valid || string.IsNullOrWhiteSpace(SecondaryDnsTextBox.Text)))
            {
                // DHCP with a valid primary DNS passes when the secondary DNS is empty or valid.
                return true;
            }

            // If IP and Subnet mask are valid and Default Gateway is empty
            if (_isIpValid && _isSubnetValid && string.IsNullOrWhiteSpace(DefaultGatewayTextBox.Text))
            {
                // If DNS primary is valid or both DNS fields are empty
                if (_isDns1Valid || (string.IsNullOrWhiteSpace(PrimaryDnsTextBox.Text) && string.IsNullOrWhiteSpace(SecondaryDnsTextBox.Text)))
                {
                    // A static address with no gateway needs a valid IP and mask. A valid primary
                    // DNS, or two empty DNS fields, is then enough.
                    return true;
                }
            }

            // Static IP with a default gateway that must be on the same subnet

            //Trim whitespace from text box values
            var ipAddress = IpAddressTextBox.Text?.Trim();
            var defaultGateway = DefaultGatewayTextBox.Text?.Trim();
            var subnetMask = SubnetMaskTextBox.Text?.Trim();

            //Check if two IP addresses are on the same subnet given a subnet mask
            bool onSameSubnet;
            bool ok = NetworkUtils.TryAreOnSameSubnet(ipAddress, defaultGateway, subnetMask, out onSameSubnet);
            bool onSubnetWithDefaultGateway = (ok && onSameSubnet);

            if (_isIpValid && _isSubnetValid && _isDefaultGatewayValid
                    && !string.IsNullOrWhiteSpace(defaultGateway) && onSubnetWithDefaultGateway)
            {
                // If DNS primary is valid or both DNS fields are empty
                if (_isDns1Valid || (string.IsNullOrWhiteSpace(PrimaryDnsTextBox.Text) && string.IsNullOrWhiteSpace(SecondaryDnsTextBox.Text)))
                {
                    return true;
                }
            }


            // Anything else is rejected, including a static address whose gateway lies outside the
            // IP's subnet.
            return false;
        }

        /// <summary>
        /// Evaluates the inputs <see cref="ValidateInputs"/> and raises the <see cref="InputValidityChanged" /> event if needed.
        /// </summary>
        private void CheckAndUpdateValidityState()
        {
            // AreInputsValid calls ValidateInputs afresh and reads the text boxes, so this must
            // run on the UI thread.
            var currentValidityState = AreInputsValid;

            // Invoke the InputValidityChanged event only if the validity state has changed
            if (currentValidityState != _lastValidityState)
            {
                // This is raised only on a change of state, not on each check. Subscribers read
                // AreInputsValid to learn the new value.
                InputValidityChanged?.Invoke(this, EventArgs.Empty);
            }

            // Update the last known validity state
            _lastValidityState = currentValidityState;
        }


        /// <summary>
        /// Provides input validation for the subnet mask in a <see cref="TextBox"/> control. The validation checks if every part of the subnet mask parses into a valid mask octet.
        /// </summary>
        /// <param name="subnet">Subnet mask to validate.</param>
        /// <returns>True if the subnet mask is valid, false otherwise.</returns>
        private bool IsValidSubnet(string subnet)
        {
            if (!IsCompleteIPAddress(subnet))
                return false;

            //Split subnet in 4 parts
            foreach (var part in subnet.Split('.'))
            {
                //Parse subnet mask to int
                if (!int.TryParse(part, out int parsedSubnet))
                    return false;

                //Check if part parses to a valid mask octet
                switch (parsedSubnet)
                {
                    //If int is not on list of parts of subnet, return false
                    case 0:
                    case 128:
                    case 192:
                    case 224:
                    case 240:
                    case 248:
                    case 252:
                    case 254:
                    case 255:
                        break;
                    default:
                        return false;
                }
            }

            //All checks passed, subnet mask is valid
            return true;
        }


        /// <summary>
        /// Updates the border brush surrounding a <see cref="TextBox"/> control depending on if the value of the textbox parses to a valid IP address or not.
        /// </summary>
        /// <param name="sender"><see cref="TextBox"/> that raised the TextChanged event.</param>
        private void ValidateIPTextbox(object sender, TextChangedEventArgs e)
        {
            // Runs on every TextChanged, including text set by code while loading. It only colours
            // the border; the validity flags are updated on LostFocus. A half-typed address such
            // as "192.168." is left uncoloured.
            if (sender is TextBox textBox)
            {
                string ipAddress = textBox.Text;

                // If textbox value is null/whitespace, reset the border brush and return
                if (string.IsNullOrWhiteSpace(ipAddress))
                {
                    textBox.ClearValue(Border.BorderBrushProperty); // Reset border brush
                }
                // Otherwise if the IP is partial (e.g., "1.2."), reset the border brush
                else if (IsValidPartialIPAddress(ipAddress) && !IsCompleteIPAddress(ipAddress))
                {
                    textBox.ClearValue(Border.BorderBrushProperty); // Reset border brush
                }
                // Otherwise evaluate if the IP address is valid using IPAdress.TryParse
                else
                {
                    if (IPAddress.TryParse(ipAddress, out _))
                    {
                        // Valid IP address, reset the border brush
                        textBox.ClearValue(Border.BorderBrushProperty); // Reset border brush
                    }
                    else
                    {
                        // Invalid IP address, update the border brush to red
                        Brush errorBrush = (Brush)FindResource("Telvonex.Brushes.Validation.Error");
                        textBox.BorderBrush = errorBrush; // Set border brush
                    }
                }
                // Every edit re-checks the changed flag against the snapshot in _initialValues.
                CheckIfContentHasChanged();
            }
        }

        /// <summary>
        /// Determines if an IP address is valid as it is being typed.
        /// </summary>
        /// <param name="ipAddress">IP address to validate.</param>
        /// <returns>True if the IP address is valid as it is being typed, false otherwise.</returns>
        private static bool IsValidPartialIPAddress(string ipAddress)
        {
            // Split the IP address into its components
            var parts = ipAddress.Split('.');

            // Iterate through the parts and check if each one is valid
            foreach (var part in parts)
            {
                // If the part is empty, it means the user is in the process of typing
                if (part.Length > 0)
                {
                    // Check if the part is a valid integer between 0 and 255
                    if (part.Length > 3 || !int.TryParse(part, out int num) || num < 0 || num > 255)
                    {
                        // A part longer than three characters or above 255 fails at once, e.g.
                        // "1.256" or "0001". Empty parts, as in "1..", are allowed while typing. A
                        // fifth part, as in "1.2.3.4.5", fails the final count.
                        return false;
                    }
                }
            }

            // If the number of parts is less than or equal to 4, the IP address is valid as it is being typed
            return parts.Length <= 4;
        }

        /// <summary>
        /// Determines if an IP address is valid using full IP-check.
        /// </summary>
        /// <param name="ipAddress">IP address to validate.</param>
        /// <returns>True if the IP address is valid using IPAdress.TryParse(), false otherwise.</returns>
        private bool IsValidIPAddress(string ipAddress)
        {
            return IsCompleteIPAddress(ipAddress) && System.Net.IPAddress.TryParse(ipAddress, out _);
        }

        /// <summary>
        /// Determines if an IP address is whole, by checking if it has 3 dots and 4 non-empty parts
        /// </summary>
        /// <param name="ipAddress">IP address to validate.</param>
        /// <returns>True if the IP address has 3 dots and 4 non-empty parts, false otherwise.</returns>
        private static bool IsCompleteIPAddress(string ipAddress)
        {
            // Split the IP address into its components
            var parts = ipAddress.Split('.');

            // Check if the IP address is valid using the specified criteria
            if (ipAddress.Count(c => c == '.') == 3 && parts.Length == 4)
            {
                // Three dots with four parts rules out "1.2.3" and "1.2.3.4.5". "1..2.3" still
                // fails here because one part is empty.
                return parts.All(part => part.Length > 0);
            }

            return false;
        }

        private void CheckIfContentHasChanged()
        {
            foreach (var key in _initialValues.Keys)
            {
                // Try to cast the element to TextBox using FindName
                var textBox = FindName(key) as TextBox;
                // A key that matches no element is skipped. Text is compared exactly, so added
                // spaces count as a change.
                if (textBox is not null && textBox.Text != _initialValues[key])
                {
                    _isContentChangedLocal = true;
                    return;
                }
                else
                {
                    // If it's not a TextBox, try to cast it to the ToggleSwitch class located in Telvonex.UI.Components
                    var checkBox = FindName(key) as Telvonex.UI.Components.Controls.ToggleSwitch;
                    // Switch state is compared as the string form of its bool?, matching how the
                    // snapshot stored it: "True", "False", or empty for null.
                    if (checkBox is not null && checkBox.IsChecked.ToString() != _initialValues[key])
                    {
                        _isContentChangedLocal = true;
                        return;
                    }
                }
            }

            // If no changes were detected, set the flag to false
            _isContentChangedLocal = false;
        }

        /// <summary>
        /// Filters user keyboard input to only allow numbers and dots (numeric and dot keys).
        /// </summary>
        /// <param name="e">Text composition event arguments.</param>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // Check if the input is a number or a dot
            if (!keyStrikeValidationRegex.IsMatch(e.Text))
            {
                // The pattern matches exactly one character, so a multi-character text input is
                // rejected whole. The override sits on the page, so it applies to every text box
                // on it.
                e.Handled = true; // Prevent invalid input
            }
            base.OnPreviewTextInput(e);
        }

        private bool ValidateIPAddressGeneric(TextBox textBox, out bool isValid, Func<string, bool> validationMethod)
        {
            var ipAddress = textBox.Text;

            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                // An empty field clears the border but still counts as invalid. ValidateInputs
                // checks the gateway and DNS fields for emptiness itself.
                isValid = false;
                textBox.ClearValue(Border.BorderBrushProperty);
            }
            else if (validationMethod(ipAddress))
            {
                isValid = true;
                textBox.ClearValue(Border.BorderBrushProperty);
            }
            else
            {
                isValid = false;
                textBox.BorderBrush = Brushes.Red;
            }
            // Validity is re-evaluated only after isValid is written. Callers pass a field as the
            // out argument, so that field already holds the new value here and ValidateInputs sees
            // it.
            CheckAndUpdateValidityState();
            return isValid;
        }

        /// <summary>
        /// Handles the LostFocus event for IP address TextBoxes.
        /// </summary>
        /// <param name="sender">The TextBox that lost focus.</param>
        /// <param name="e">Event arguments associated with the event.</param>
        private void IpTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                ValidateIPAddressGeneric(textBox, out _isIpValid, ip => IsCompleteIPAddress(ip) && IPAddress.TryParse(ip, out _));
            }
        }

        /// <summary>
        /// Handles the LostFocus event for Subnet TextBoxes.
        /// </summary>
        /// <param name="sender">The TextBox that lost focus.</param>
        /// <param name="e">Event arguments associated with the event.</param>
        private void SubnetTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                ValidateIPAddressGeneric(textBox, out _isSubnetValid, IsValidSubnet);
            }
        }

        /// <summary>
        /// Handles the LostFocus event for Default Gateway TextBoxes.
        /// </summary>
        /// <param name="sender">The TextBox that lost focus.</param>
        /// <param name="e">Event arguments associated with the event.</param>
        private void DefaultGatewayTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                ValidateIPAddressGeneric(textBox, out _isDefaultGatewayValid, ip => IsCompleteIPAddress(ip) && IPAddress.TryParse(ip, out _));
            }
        }

        /// <summary>
        /// Handles the LostFocus event for DNS 1 TextBoxes.
        /// </summary>
        /// <param name="sender">The TextBox that lost focus.</param>
        /// <param name="e">Event arguments associated with the event.</param>
        private void Dns1TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                ValidateIPAddressGeneric(textBox, out _isDns1Valid, ip => IsCompleteIPAddress(ip) && IPAddress.TryParse(ip, out _));
            }
        }

        /// <summary>
        /// Handles the LostFocus event for DNS 2 TextBoxes.
        /// </summary>
        /// <param name="sender">The TextBox that lost focus.</param>
        /// <param name="e">Event arguments associated with the event.</param>
        private void Dns2TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                ValidateIPAddressGeneric(textBox, out _isDns2Valid, ip => IsCompleteIPAddress(ip) && IPAddress.TryParse(ip, out _));
            }
        }

        /// <summary>
        /// Handles the Checked event for the DHCP ToggleSwitch.
        /// </summary>
        /// <param name="sender">The ToggleSwitch that raised the event.</param>
        /// <param name="e">Event arguments associated with the event.</param>
        private void DhcpToggleSwitch_Checked(object sender, RoutedEventArgs e)
        {
            _isDhcpEnabled = true;

            AutoDnsToggleSwitch.IsEnabled = true;

            IpSettingsPanel.IsEnabled = false;
            // With DHCP on, the static-address flags are cleared; the DHCP branches of
            // ValidateInputs do not read them.
            _isIpValid = false;
            _isSubnetValid = false;
            _isDefaultGatewayValid = false;

            // Refills the disabled fields from saved data or the first snapshot, dropping values
            // typed since. Needs _currentNetworkInterface to be set.
            LoadIPSettingsPanelData();

            CheckAndUpdateValidityState();
            CheckIfContentHasChanged();
        }

        /// <summary>
        /// Handles the Unchecked event for the DHCP ToggleSwitch.
        /// </summary>
        /// <param name="sender">The ToggleSwitch that raised the event.</param>
        /// <param name="e">Event arguments associated with the event.</param>
        private void DhcpToggleSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            _isDhcpEnabled = false;

            IpSettingsPanel.IsEnabled = true;
            DnsSettingsPanel.IsEnabled = true;
            AutoDnsToggleSwitch.IsEnabled = false;
            // Static addressing forces manual DNS. If the switch was on, this runs the DNS
            // Unchecked handler.
            AutoDnsToggleSwitch.IsChecked = false;

            // The text boxes follow the switch in the XAML, so they can still be null if this
            // handler runs while InitializeComponent is connecting elements.
            if (IpAddressTextBox is not null)
                ValidateIPAddressGeneric(IpAddressTextBox, out _isIpValid, ip => IsCompleteIPAddress(ip) && IPAddress.TryParse(ip, out _));
            if (SubnetMaskTextBox is not null)
                ValidateIPAddressGeneric(SubnetMaskTextBox, out _isSubnetValid, IsValidSubnet);
            if (DefaultGatewayTextBox is not null)
                ValidateIPAddressGeneric(DefaultGatewayTextBox, out _isDefaultGatewayValid, ip => IsCompleteIPAddress(ip) && IPAddress.TryParse(ip, out _));

            CheckAndUpdateValidityState();
            CheckIfContentHasChanged();
        }

        /// <summary>
        /// Handles the Checked event for the DNS Auto ToggleSwitch.
        /// </summary>
        /// <param name="sender">The ToggleSwitch that raised the event.</param>
        /// <param name="e">Event arguments associated with the event.</param>
        private void DnsAutoToggleSwitch_Checked(object sender, RoutedEventArgs e)
        {
            _isDnsAuto = true;

            DnsSettingsPanel.IsEnabled = false;
            // The first branch of ValidateInputs accepts DHCP with automatic DNS without these
            // flags.
            _isDns1Valid = false;
            _isDns2Valid = false;

            LoadDNSPanelData();

            CheckAndUpdateValidityState();
            CheckIfContentHasChanged();
        }

        /// <summary>
        /// Handles the Unchecked event for the DNS Auto ToggleSwitch.
        /// </summary>
        /// <param name="sender">The ToggleSwitch that raised the event.</param>
        /// <param name="e">Event arguments associated with the event.</param>
        private void DnsAutoToggleSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            _isDnsAuto = false;

            DnsSettingsPanel.IsEnabled = true;

            if (PrimaryDnsTextBox is not null)
                ValidateIPAddressGeneric(PrimaryDnsTextBox, out _isDns1Valid, ip => IsCompleteIPAddress(ip) && IPAddress.TryParse(ip, out _));
            if (SecondaryDnsTextBox is not null)
                ValidateIPAddressGeneric(SecondaryDnsTextBox, out _isDns2Valid, ip => IsCompleteIPAddress(ip) && IPAddress.TryParse(ip, out _));

            CheckAndUpdateValidityState();
            CheckIfContentHasChanged();
        }

        /// <summary>
        /// This section of Network page, relates to IP handling. <br />
        /// Restores the IP fields from saved wizard data, otherwise from the initially loaded values.
        /// </summary>
        private void LoadIPSettingsPanelData()
        {
            // Saved data is looked up by the adapter's name. A saved entry takes precedence over
            // the snapshot from LoadNetworkSettings.
            NetworkSettings networkData = _wizardData.NetworkSettingsList
                .FirstOrDefault(ns => ns.NicName == _currentNetworkInterface?.Name);

            if (networkData != null)
            {
                IpAddressTextBox.Text = networkData.IpAddress;
                SubnetMaskTextBox.Text = networkData.SubnetMask;
                DefaultGatewayTextBox.Text = networkData.DefaultGateway;
            }
            else if (_initialValues.Count > 0)
            {
                IpAddressTextBox.Text = _initialValues["IpAddressTextBox"];
                SubnetMaskTextBox.Text = _initialValues["SubnetMaskTextBox"];
                DefaultGatewayTextBox.Text = _initialValues["DefaultGatewayTextBox"];
            }
        }

        /// <summary>
        /// This section of Network page, relates to DNS handling. <br />
        /// Restores the DNS fields from saved wizard data, otherwise from the initially loaded values.
        /// </summary>
        private void LoadDNSPanelData()
        {
            NetworkSettings networkData = _wizardData.NetworkSettingsList
                .FirstOrDefault(ns => ns.NicName == _currentNetworkInterface?.Name);

            if (networkData != null)
            {
                PrimaryDnsTextBox.Text = networkData.Dns1;
                SecondaryDnsTextBox.Text = networkData.Dns2;
            }
            else if (_initialValues.Count > 0)
            {
                PrimaryDnsTextBox.Text = _initialValues.ContainsKey("PrimaryDnsTextBox") ? _initialValues["PrimaryDnsTextBox"] : string.Empty;
                SecondaryDnsTextBox.Text = _initialValues.ContainsKey("SecondaryDnsTextBox") ? _initialValues["SecondaryDnsTextBox"] : string.Empty;
            }
        }

        private void NetworkPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // NetworkChange is a static event. Without this removal it keeps the page reachable,
            // and the handler keeps touching its controls after the user navigates away. Loaded
            // subscribes again on each return, so the two must stay paired.
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        }

        /// <summary>
        /// Saves the page data to WizardData for the current network interface.
        /// </summary>
        public void CommitData()
        {
            // Without an adapter nothing is saved, since entries are keyed by its name.
            if (_currentNetworkInterface is null)
            {
                return;
            }

            // At most one entry per NicName is kept. An existing one is updated in place;
            // otherwise a new one is added.
            NetworkSettings existingNetworkSettings = _wizardData.NetworkSettingsList
                .FirstOrDefault(ns => ns.NicName == _currentNetworkInterface.Name);

            if (existingNetworkSettings != null)
            {

                // Update existing NetworkSettings
                UpdateNetworkSettings(existingNetworkSettings);
            }
            else
            {
                // Create a new NetworkSettings instance and add it to the list
                NetworkSettings newNetworkSettingsData = CreateNewNetworkSettings();
                _wizardData.NetworkSettingsList.Add(newNetworkSettingsData);
            }
        }

        /// <summary>
        /// Refreshes the editable values and the changed flag. NicDescription, NicGUID and
        /// IsNicActive keep the values from the first commit.
        /// </summary>
        private void UpdateNetworkSettings(NetworkSettings networkSettings)
        {
            networkSettings.IpAddress = IpAddressTextBox.Text;
            networkSettings.SubnetMask = SubnetMaskTextBox.Text;
            networkSettings.DefaultGateway = DefaultGatewayTextBox.Text;
            networkSettings.Dns1 = PrimaryDnsTextBox.Text;
            networkSettings.Dns2 = SecondaryDnsTextBox.Text;
            // A switch in the null state is stored as false.
            networkSettings.IsDhcpEnabled = DhcpToggleSwitch.IsChecked.GetValueOrDefault();
            networkSettings.IsDnsAuto = AutoDnsToggleSwitch.IsChecked.GetValueOrDefault();
            // On the next Loaded, this flag decides whether the page shows these values or rereads
            // the adapter.
            networkSettings.IsContentChanged = _isContentChangedLocal;
        }

        private NetworkSettings CreateNewNetworkSettings()
        {
            return new NetworkSettings
            {
                IpAddress = IpAddressTextBox.Text,
                SubnetMask = SubnetMaskTextBox.Text,
                DefaultGateway = DefaultGatewayTextBox.Text,
                Dns1 = PrimaryDnsTextBox.Text,
                Dns2 = SecondaryDnsTextBox.Text,
                IsDhcpEnabled = DhcpToggleSwitch.IsChecked.GetValueOrDefault(),
                IsDnsAuto = AutoDnsToggleSwitch.IsChecked.GetValueOrDefault(),
                NicName = _currentNetworkInterface.Name,
                NicDescription = _currentNetworkInterface.Description,
                NicGUID = _currentNetworkInterface.Id,
                IsContentChanged = _isContentChangedLocal,
                IsNicActive = _isNicActive
            };
        }
    }
}
