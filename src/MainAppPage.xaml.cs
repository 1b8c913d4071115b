/*
 * Shows a page that keeps the MainAppWindow passed to its constructor, storing it before
 * InitializeComponent loads the page's XAML-defined content.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using System.Windows.Media.Animation;
using ms = System.Management.Automation.Runspaces;

namespace ZalroRia
{
    public partial class MainAppPage : Page
    {
        private MainAppWindow mainAppWindow;

        public MainAppPage(MainAppWindow mainAppWindow)
        {
            this.mainAppWindow = mainAppWindow;
            InitializeComponent();
        }
    }
}
