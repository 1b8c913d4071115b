/*
 * Shows the switch page and opens the switch's web interface on demand. The click handler first
 * tries the last known protocol and IP with a 5-second request. On any failure it asks
 * DetermineProtocol for a fresh protocol, stores it in SwitchUserControl's shared static and
 * retries, showing a message box when that also fails. A loading ring stays visible while the
 * attempt runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telvonex.NVR.Componets;
using ZalroRia.SwitchUtils;
using ZalroRia.Utils;
using System.Net;
using Telvonex.UI.Components.Controls;

namespace ZalroRia
{
    public partial class SwitchPage : Page
    {
        private readonly Rootobject translation = App.Translation;

        public SwitchPage()
        {
            InitializeComponent();

            
            if (Utils.LanguageUtils.Language == "ja")
            {
                switchInfoText.Text = Utils.MyModel.ModelName + translation._switch.info;
            }
            else
            {
                switchInfoText.Text = translation._switch.info + Utils.MyModel.ModelName;
            }
            switchTitle.Text = translation._switch.titlePage;
            openSwitchText.Text = translation._switch.hyperlink;

            loadingRing.Visibility = System.Windows.Visibility.Hidden;
        }

        private async void OpenSwitchButton_Click(object sender, RoutedEventArgs e)
        {
            loadingRing.Visibility = Visibility.Visible;
            // If DeterminedProtocol is null the URL is only the IP, which WebRequest.Create cannot
            // parse; that exception, like a timeout or error status, lands in the outer catch.
            string SwitchUrl = SwitchUserControl.DeterminedProtocol + SwitchUserControl.LastKnownSwitchIP;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(SwitchUrl);
                request.Timeout = 5000; // 5 seconds timeout
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // GetResponse already throws for error statuses, so this check sends any other
                    // non-OK code down the same retry path; a 200 with CheckForConnection false
                    // opens nothing and shows no message.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // URL is valid, open it
                        if (NetworkUtils.CheckForConnection(SwitchUserControl.LastKnownSwitchIP) == true)
                        {
                            NetworkUtils.OpenUrl(SwitchUrl);
                        }
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
            }
            catch // if the last known URL does not answer, the switch may use a different https/http protocol.
            {
                // The new protocol replaces the shared value, so later clicks start from it.
                SwitchUserControl.DeterminedProtocol = await DetermineProtocol.DetermineProtocolAsync();
                try
                {
                    if ((NetworkUtils.CheckForConnection(SwitchUserControl.LastKnownSwitchIP) == true) && (SwitchUserControl.DeterminedProtocol != null))
                    {
                        SwitchUrl = SwitchUserControl.DeterminedProtocol + SwitchUserControl.LastKnownSwitchIP;
                        NetworkUtils.OpenUrl(SwitchUrl);
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
                catch
                {
                    UIManager.MessageBox("Could not open the switch web interface, most likely the switch hasn't booted yet. Please wait for a few minutes and re-start ART.", "", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Collapsed);
                }
            }
            // Hidden after both the direct path and the retry path.
            loadingRing.Visibility = System.Windows.Visibility.Hidden;
        }
    }
}
