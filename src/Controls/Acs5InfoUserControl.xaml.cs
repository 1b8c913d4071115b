/*
 * Shows an information page with translated text, a "don't show again" choice and a hyperlink
 * placed inside a translated sentence. InitiateStrings fills the named XAML elements. It builds
 * the link paragraph by splitting the translated template on a "{link}" marker. Clicking the link
 * opens the address through the operating system shell. The close button closes the host window,
 * and the checkbox writes a per-user flag through RegistryUtils on every check or uncheck.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Utils;

namespace ZalroRia.Controls
{
    /// <summary>
    /// Interaction logic for Acs5InfoUserControl.xaml
    /// </summary>
    public partial class Acs5InfoUserControl : UserControl
    {
        /// <summary>
        /// Registry value name used by both checkbox handlers, so checking stores true and
        /// unchecking stores false under the same name.
        /// </summary>
        private const string DontShowAcs5Info = "DontShowAcs5Info";
        private readonly Translations translation = AppInfo.Translation;

        public Acs5InfoUserControl()
        {
            InitializeComponent();
            // Runs after InitializeComponent, because the named elements it fills are only created
            // there.
            InitiateStrings();
        }

        private void InitiateStrings()
        {
            Header.Text = translation.Acs.AcsVersions;
            SubHeader.Text = translation.Acs5InfoPage.AcsProPreLoaded;
            CloseButton.Content = translation.Common.Close;
            BulletPoint1Intro.Text = translation.Acs5InfoPage.BulletPoint1Intro;
            BulletPoint1Body.Text = translation.Acs5InfoPage.BulletPoint1Body;
            BulletPoint2Intro.Text = translation.Acs5InfoPage.BulletPoint2Intro;
            BulletPoint2Body.Text = translation.Acs5InfoPage.BulletPoint2Body;
            BulletPoint3Intro.Text = translation.Acs5InfoPage.BulletPoint3Intro;
            BulletPoint3Body.Text = translation.Acs5InfoPage.BulletPoint3Body;
            BulletPoint3Subtext1.Text = translation.Acs5InfoPage.UninstallAcsFromComputer;
            DontShowAgainCheckbox.Content = translation.Common.DontShowAgain;
            string link = translation.Acs5InfoPage.DownloadText;
            string acsFiveUrl = LocalizationUtils.GenerateWebUrl("https://www.vendor.example/", "products/camera-station-5/support", LocalizationUtils.ProductPageSupportedLocales);
            // For "See {link} for more." this gives ["See ", " for more."]. If the template has no
            // marker, the result is one element holding the whole text, and the link is simply
            // appended after it.
            string[] linkPosition = link.Split(new string[] { "{link}" }, StringSplitOptions.None);
            // Clearing first means the paragraph holds only the pieces added below, never text
            // left from the XAML.
            BulletPoint3Subtext2.Inlines.Clear();
            BulletPoint3Subtext2.Inlines.Add(new Run(linkPosition[0]));
            // The link shows the full generated address as its text and also navigates to it.
            Hyperlink hyperLink = new Hyperlink(new Run(acsFiveUrl))
            {
                NavigateUri = new Uri(acsFiveUrl)
            };
            hyperLink.RequestNavigate += Hyperlink_RequestNavigate;
            BulletPoint3Subtext2.Inlines.Add(hyperLink);

            // Only when a marker was found is there trailing text to put after the link.
            if (linkPosition.Length > 1)
            {
                BulletPoint3Subtext2.Inlines.Add(new Run(linkPosition[1]));
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // With UseShellExecute set to true, the operating system opens the address with its
            // default handler instead of treating it as an executable path.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true,
            });
            // Marking the event handled stops WPF from attempting its own navigation as well.
            e.Handled = true;
        }

        private void ClosePage(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null when the control is not hosted in a window, so Close is only
            // called when a window exists.
            Window? window = Window.GetWindow(this);
            window?.Close();
        }

        private void DontShowAgain_Checked(object sender, RoutedEventArgs e)
        {
            RegistryUtils.SetCurrentUserDword(DontShowAcs5Info, true);
        }

        private void DontShowAgain_Unchecked(object sender, RoutedEventArgs e)
        {
            RegistryUtils.SetCurrentUserDword(DontShowAcs5Info, false);
        }
    }
}
