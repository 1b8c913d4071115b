/*
 * Backs the wizard page where the user enters a computer name, prefilled from the saved Name
 * setting or else the machine name. The constructor fills the labels from App.Translation and
 * copies the page's error blocks and name box into static properties. This lets the static
 * ErrorMessages, EmptyError and NumberError show errors and colour the border without a page
 * instance; they act on the most recently constructed page. ComputerHostname_TextChanged writes
 * each edit to NvrName and the Name setting, and recomputes the static isError, isEmpty and
 * onlyNumbers flags. SetComputerName opens the main application window when the entered name
 * equals the current machine name, and otherwise shows the wizard's popup.
 */
using System;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalroRia
{
    public partial class GetStartedPage : Page
    {
        public static string NvrName { get; set; }
        public int ComputerN => ComputerHostname.Text.Length;
        public static TextBlock Message { get; set; }
        public static Brush BorderBrush { get; set; }
        public static TextBox ComputerNameTextBox { get; set; }
        public static TextBlock NumberBlock { get; set; }
        public static TextBlock EmptyBlock { get; set; }
        /// <summary>
        /// These flags are static, so every page instance shares them; ComputerHostname_TextChanged
        /// rewrites isError, isEmpty and onlyNumbers on each edit.
        /// </summary>
        public static bool isError = false, onlyNumbers = false, isEmpty = false, computerNameChanged = false;

        /// <summary>
        /// The texts come from App.Translation as it stands when the page is created.
        /// </summary>
        private readonly Rootobject translation = App.Translation;
        public GetStartedPage()
        {
            InitializeComponent();
            computernameHeader.Text = translation.startWizard.computerName;
            computernameInfo.Text = translation.startWizard.computerNameInfo;
            errorMaxLenght.Text = translation.startWizard.inputErrorTooLong;
            errorMessage.Text = translation.startWizard.inputError;
            errorNumber.Text = translation.startWizard.inputErrorOnlyDigits;
            errorEmpty.Text = translation.startWizard.inputErrorEmpty;
            tooltipMaxLengthRestriction.Text = translation.startWizard.inputErrorTooLong;
            tooltipCharacterRestriction.Text = translation.startWizard.inputError;
            tooltipNumberRestriction.Text = translation.startWizard.inputErrorOnlyDigits;
            tooltipEmptyRestriction.Text = translation.startWizard.inputErrorEmpty;
            errorMessage.Visibility = Visibility.Hidden;
            errorNumber.Visibility = Visibility.Hidden;
            errorMaxLenght.Visibility = Visibility.Hidden;
            // Static copies of the controls let the static error methods reach this page;
            // constructing another page replaces them.
            Message = errorMessage;
            BorderBrush = ComputerHostname.BorderBrush;
            ComputerNameTextBox = ComputerHostname;
            NumberBlock = errorNumber;
            EmptyBlock = errorEmpty;
        }

        private void Hostname(object sender, RoutedEventArgs e)
        {
            // The saved Name setting takes precedence, and an empty setting falls back to
            // Environment.MachineName.
            ComputerHostname.Text = ZalroRia.Properties.Settings.Default.Name;

            if (ZalroRia.Properties.Settings.Default.Name.Length == 0)
            {
                ComputerHostname.Text = Environment.MachineName.ToString();
            }
        }
        public int HostNameLength => ComputerHostname.Text.Length;
        public static void ErrorMessages()
        {
            Message.Visibility = System.Windows.Visibility.Visible;
            // Chained assignment: the textbox border and the static BorderBrush both receive the
            // same newly converted error brush.
            BorderBrush = ComputerNameTextBox.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#A83137");
            Console.WriteLine("Error, No Special characters");
        }
        public static void EmptyError()
        {
            EmptyBlock.Visibility = System.Windows.Visibility.Visible;
            BorderBrush = ComputerNameTextBox.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#A83137");
        }
        public static void NumberError()
        {
            NumberBlock.Visibility = System.Windows.Visibility.Visible;
            BorderBrush = ComputerNameTextBox.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#A83137");            
        }
        public void ComputerHostname_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every edit, including an empty one, is written to NvrName and the Name setting,
            // which Hostname reads back as the initial text.
            NvrName = ComputerHostname.Text;
            ZalroRia.Properties.Settings.Default.Name = NvrName;
            Console.WriteLine(NvrName);
            string hostname = ComputerHostname.Text;
            foreach (var chr in ComputerHostname.Text.ToCharArray())
            {
                // The pattern allows only ASCII letters, digits and hyphens, and it also matches
                // the empty string. Example: "PC-01" passes and sets isError to false, while
                // "PC_01" fails and sets isError. With empty text the loop body does not run, so
                // isError keeps its previous value.
                System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("^[a-zA-Z0-9\\-]*$");

                if (rx.IsMatch(ComputerHostname.Text))
                {
                    ComputerHostname.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#CDCDCD");
                    errorMessage.Visibility = System.Windows.Visibility.Hidden;
                    errorNumber.Visibility = System.Windows.Visibility.Hidden;
                    errorMaxLenght.Visibility = System.Windows.Visibility.Hidden;
                    errorEmpty.Visibility = System.Windows.Visibility.Hidden;
                    Console.WriteLine("Pass");
                    isError = false;
                }

                if (!rx.IsMatch(ComputerHostname.Text))
                {
                    isError = true;
                    Console.WriteLine("No pass");
                }
            }

            ComputerHostname.Text = hostname;

            if (ComputerHostname.Text.Length == 0)
            {
                isEmpty = true;
                ComputerHostname.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#A83137");
                errorMessage.Visibility = System.Windows.Visibility.Hidden;
                errorNumber.Visibility = System.Windows.Visibility.Hidden;
                errorMaxLenght.Visibility = System.Windows.Visibility.Hidden;
                Console.WriteLine("Error, This is empty");
            }
            else
            {
                isEmpty = false;
                Console.WriteLine("Error 2");
            }

            // The length guard is needed because IsDigitsOnly returns true for an empty string.
            // Example: "1234" sets onlyNumbers, and "12a4" clears it.
            if (ComputerHostname.Text.Length >= 1 && IsDigitsOnly(ComputerHostname.Text))
            {
                onlyNumbers = true;
                Console.WriteLine("Error, There is only Numbers");
            }

            else
            {
                onlyNumbers = false;
                ComputerHostname.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#CDCDCD");
                errorMessage.Visibility = System.Windows.Visibility.Hidden;
                errorNumber.Visibility = System.Windows.Visibility.Hidden;
                errorMaxLenght.Visibility = System.Windows.Visibility.Hidden;
                errorEmpty.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        bool IsDigitsOnly(string str)
        {
            // Only ASCII '0' through '9' count as digits, so other Unicode digits are rejected; an
            // empty string yields true.
            foreach (char c in str)
            {
                if (c < '0' || c > '9')
                    return false;
            }
            return true;
        }

        public static void SetComputerName()
        {
            // Case-sensitive ordinal comparison of the entered text with the current machine name.
            if (Environment.MachineName.ToString() == ComputerNameTextBox.Text)
            {
                // The new window becomes Application.MainWindow before the wizard closes, and the
                // null-conditional Close tolerates the case where no MainWizardWindow is open.
                MainWizardWindow popup = Application.Current.Windows.OfType<MainWizardWindow>().FirstOrDefault();
                MainAppWindow mainWindow = new MainAppWindow();
                Application.Current.MainWindow = mainWindow;
                mainWindow.Show();
                popup?.Close();
            }
            else
            {
                MainWizardWindow.GetPopup.Visibility = Visibility.Visible;
            }
        }
    }
}
