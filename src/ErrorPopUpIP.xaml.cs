/*
 * Shows an error popup for invalid address, subnet, gateway and DNS entries, building its message
 * from static flags and numbers that the IP textbox classes set before the popup appears. The
 * constructor fills in the translated title, message and tooltip, and UserControl_Loaded then
 * replaces the message based on whichever flags are set, copying some of it into static strings.
 * Closing by the close button or OK clears every textbox flag pair so the next popup starts clean,
 * and OK also clears NetworkPage.alert. Enter closes the host window through a key handler
 * attached on load.
 */
using ZalroRia;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalroRia
{
    /// <summary>
    /// Interaction logic for ErrorPopUpIP.xaml
    /// </summary>
    public partial class ErrorPopUpIP : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so the last message written by any popup instance stays readable after the popup
        /// closes; the address and DNS boxes write here when their getNumberBool flag is set.
        /// </summary>
        public static string errorBindingText
        {
            get; set;
        } = "";
        /// <summary>
        /// Written by both subnet box classes, for either flag, in UserControl_Loaded.
        /// </summary>
        public static string errorSubnetBindingText
        {
            get; set;
        } = "";
        public static string errorSubnetBindingText255
        {
            get; set;
        } = "";

        /// <summary>
        /// Written only by the two gateway box classes when getNumberBool is set; their 255
        /// branches leave it unchanged.
        /// </summary>
        public static string errorDGWBindingText
        {
            get; set;
        } = "";
        public static string errorDNSindingText
        {
            get; set;
        } = "";
        public static string errorDNS2indingText
        {
            get; set;
        } = "";

        /// <summary>
        /// Read from App.Translation once when the control is created, and every text this popup
        /// shows comes from that object.
        /// </summary>
        private readonly Rootobject translation = App.Translation;
        public ErrorPopUpIP()
        {
            // Pointing DataContext at the control itself lets XAML bindings resolve against this
            // instance's properties.
            DataContext = this;
            InitializeComponent();
            ipErrorTitel.Text = translation.startWizard.ipErrorDialog.title;
            // Generic message that stays on screen when UserControl_Loaded finds no flag set;
            // otherwise it is replaced there.
            errorBinding.Text = translation.startWizard.ipErrorDialog.message;
            ipErrorCloseTooltip.Text = translation.startWizard.ipErrorDialog.close;
            errorBinding.Text = translation.startWizard.ipErrorDialog.message;
        }
        private int _boundNumber;
        /// <summary>
        /// Raises PropertyChanged only when the value differs, so setting the same number twice
        /// notifies bindings once.
        /// </summary>
        public int BoundNumber
        {
            get { return _boundNumber; }
            set
            {
                if (_boundNumber != value)
                {
                    _boundNumber = value;
                    OnPropertyChanged("BoundNumber");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The null-conditional call skips raising the event when nothing is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Closes the host window, then resets both error flags on all ten IP textbox classes;
        /// because the flags are static, any flag left true would make the next popup's Loaded
        /// handler report the same error again.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {

            Window.GetWindow(this).Close();
            IPTextbox2.getNumberBool = false;
            IPTextbox2.getNumberBool255 = false;
            IPTextboxSubnet2.getNumberBool = false;
            IPTextboxSubnet2.getNumberBool255 = false;
            IPTextboxDGW2.getNumberBool = false;
            IPTextboxDGW2.getNumberBool255 = false;
            IPTextboxDNS_2.getNumberBool = false;
            IPTextboxDNS_2.getNumberBool255 = false;
            IPTextboxDNS2_2.getNumberBool = false;
            IPTextboxDNS2_2.getNumberBool255 = false;
            IPTextbox.getNumberBool = false;
            IPTextbox.getNumberBool255 = false;
            IPTextboxSubnet.getNumberBool = false;
            IPTextboxSubnet.getNumberBool255 = false;
            IPTextboxDGW.getNumberBool = false;
            IPTextboxDGW.getNumberBool255 = false;
            IPTextboxDNS.getNumberBool = false;
            IPTextboxDNS.getNumberBool255 = false;
            IPTextboxDNS2.getNumberBool = false;
            IPTextboxDNS2.getNumberBool255 = false;

        }

        /// <summary>
        /// Same reset as CloseButton_Click, plus clearing NetworkPage.alert, which the close button
        /// leaves as it is.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
            NetworkPage.alert = false;
            IPTextbox2.getNumberBool = false;
            IPTextbox2.getNumberBool255 = false;
            IPTextboxSubnet2.getNumberBool = false;
            IPTextboxSubnet2.getNumberBool255 = false;
            IPTextboxDGW2.getNumberBool = false;
            IPTextboxDGW2.getNumberBool255 = false;
            IPTextboxDNS_2.getNumberBool = false;
            IPTextboxDNS_2.getNumberBool255 = false;
            IPTextboxDNS2_2.getNumberBool = false;
            IPTextboxDNS2_2.getNumberBool255 = false;
            IPTextbox.getNumberBool = false;
            IPTextbox.getNumberBool255 = false;
            IPTextboxSubnet.getNumberBool = false;
            IPTextboxSubnet.getNumberBool255 = false;
            IPTextboxDGW.getNumberBool = false;
            IPTextboxDGW.getNumberBool255 = false;
            IPTextboxDNS.getNumberBool = false;
            IPTextboxDNS.getNumberBool255 = false;
            IPTextboxDNS2.getNumberBool = false;
            IPTextboxDNS2.getNumberBool255 = false;
        }

        public void errorBinding_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void Border_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Runs once the control is in the visual tree, so the host window exists for the GetWindow
        /// call at the end.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            string errorMessage;

            //IP address, first box
            if (IPTextbox.getNumberBool == true)
            {
                // Branches run in order with no early return, so when several flags are set the
                // last match wins: with IPTextbox.getNumberBool and IPTextboxDNS.getNumberBool
                // both true, the text ends as the DNS number plus firstSegment. A getNumber of 7
                // gives "7" followed by the translated firstSegment text.
                errorBinding.Text = errorMessage = IPTextbox.getNumber.ToString() + translation.startWizard.ipErrorDialog.firstSegment;
                errorBindingText = errorMessage;
            }
            if (IPTextbox.getNumberBool255 == true)
            {
                // The 255 branches use secondSegment instead; for the address, gateway and DNS
                // boxes they change only the on-screen text and leave the static strings as they
                // were.
                errorBinding.Text = IPTextbox.getNumber.ToString() + translation.startWizard.ipErrorDialog.secondSegment;
            }
            //error textbox2
            if (IPTextbox2.getNumberBool == true)
            {
                errorBinding.Text = errorMessage = IPTextbox2.getNumber.ToString() + translation.startWizard.ipErrorDialog.firstSegment;
                errorBindingText = errorMessage;
            }
            if (IPTextbox2.getNumberBool255 == true)
            {
                errorBinding.Text = IPTextbox2.getNumber.ToString() + translation.startWizard.ipErrorDialog.secondSegment;
            }
            //textbox subnet mask error 0 
            if (IPTextboxSubnet.getNumberBool == true)
            {
                errorBinding.Text = errorMessage = IPTextboxSubnet.getNumber.ToString() + translation.startWizard.ipErrorDialog.firstSegment;
                errorSubnetBindingText = errorMessage;
            }
            if (IPTextboxSubnet.getNumberBool255 == true)
            {
                // Unlike the other boxes, the subnet 255 branches also store their message, in
                // errorSubnetBindingText.
                errorBinding.Text = errorMessage = IPTextboxSubnet.getNumber.ToString() + translation.startWizard.ipErrorDialog.secondSegment;
                errorSubnetBindingText = errorMessage;
            }
            //textbox subnet mask error 1
            if (IPTextboxSubnet2.getNumberBool == true)
            {
                errorBinding.Text = errorMessage = IPTextboxSubnet2.getNumber.ToString() + translation.startWizard.ipErrorDialog.firstSegment;
                errorSubnetBindingText = errorMessage;
            }
            if (IPTextboxSubnet2.getNumberBool255 == true)
            {
                errorBinding.Text = errorMessage = IPTextboxSubnet2.getNumber.ToString() + translation.startWizard.ipErrorDialog.secondSegment;
                errorSubnetBindingText = errorMessage;
            }
            //textbox dgw 1
            if (IPTextboxDGW.getNumberBool == true)
            {
                errorBinding.Text = errorMessage = IPTextboxDGW.getNumber.ToString() + translation.startWizard.ipErrorDialog.firstSegment;
                errorDGWBindingText = errorMessage;
            }
            if (IPTextboxDGW.getNumberBool255 == true)
            {
                errorBinding.Text = IPTextboxDGW.getNumber.ToString() + translation.startWizard.ipErrorDialog.secondSegment;
            }
            //textbox dgw 2
            if (IPTextboxDGW2.getNumberBool == true)
            {
                errorBinding.Text = errorMessage = IPTextboxDGW2.getNumber.ToString() + translation.startWizard.ipErrorDialog.firstSegment;
                errorDGWBindingText = errorMessage;
            }
            if (IPTextboxDGW2.getNumberBool255 == true)
            {
                errorBinding.Text = IPTextboxDGW2.getNumber.ToString() + translation.startWizard.ipErrorDialog.secondSegment;
            }

            //textbox DNS 1
            if (IPTextboxDNS.getNumberBool == true)
            {
                // DNS messages share errorBindingText with the address boxes, so whichever branch
                // runs later holds the stored text.
                errorBinding.Text = errorMessage = IPTextboxDNS.getNumber.ToString() + translation.startWizard.ipErrorDialog.firstSegment;
                errorBindingText = errorMessage;
            }
            if (IPTextboxDNS.getNumberBool255 == true)
            {
                errorBinding.Text = IPTextboxDNS.getNumber.ToString() + translation.startWizard.ipErrorDialog.secondSegment;
            }
            //textbox DNS 2 
            if (IPTextboxDNS_2.getNumberBool == true)
            {
                errorBinding.Text = errorMessage = IPTextboxDNS_2.getNumber.ToString() + translation.startWizard.ipErrorDialog.firstSegment;
                errorBindingText = errorMessage;
            }
            if (IPTextboxDNS_2.getNumberBool255 == true)
            {
                errorBinding.Text = IPTextboxDNS_2.getNumber.ToString() + translation.startWizard.ipErrorDialog.secondSegment;
            }
            //Alt dns
            if (IPTextboxDNS2_2.getNumberBool == true)
            {
                errorBinding.Text = errorMessage = IPTextboxDNS2_2.getNumber.ToString() + translation.startWizard.ipErrorDialog.firstSegment;
                errorBindingText = errorMessage;
            }
            if (IPTextboxDNS2_2.getNumberBool255 == true)
            {
                errorBinding.Text = IPTextboxDNS2_2.getNumber.ToString() + translation.startWizard.ipErrorDialog.secondSegment;
            }


            // Hooked on the window rather than the control so Enter is caught from whichever
            // element in the window has focus.
            Window.GetWindow(this).KeyDown += Window_KeyDown;
        }
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // In WPF Key.Return and Key.Enter are the same value, so the main Enter key closes the
            // window here, without the flag reset that the two buttons perform.
            if (e.Key == Key.Return)
            {

                Window.GetWindow(this).Close();
            }
        }
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
        }
    }
}
