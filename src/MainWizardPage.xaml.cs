/*
 * Holds a page with two constructors: one keeps another MainWizardPage and resizes the
 * application's main window, while the other keeps a MainWizardWindow and leaves the window size
 * unchanged.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace ZalroRia
{
    public partial class MainWizardPage : Page
    {
        private MainWizardPage mainWizardPage;

        private MainWizardWindow mainWizardWindow;

        public MainWizardPage(MainWizardPage mainWizardPage)
        {
            InitializeComponent();
            this.mainWizardPage = mainWizardPage;
            // Application.Current.MainWindow must already be set when this runs, otherwise these
            // size assignments fail on a null reference.
            Application.Current.MainWindow.Height = 820.357;
            Application.Current.MainWindow.Width = 1178.916;
        }

        /// <summary>
        /// This constructor calls InitializeComponent and stores the window.
        /// </summary>
        public MainWizardPage(MainWizardWindow mainWizardWindow)
        {
            InitializeComponent();
            this.mainWizardWindow = mainWizardWindow;
        }
    }
}
