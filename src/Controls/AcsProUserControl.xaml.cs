/*
 * Lets the user choose between two product panes in one dialog. Picking the first pane records
 * that the landing page was shown and closes the window. Picking the second pane switches the same
 * button into an accept step. That step shows a license text loaded from an embedded RTF resource.
 * The button stays disabled until the license checkbox is checked. Accepting records both registry
 * flags and closes the window. The accept step is reachable only after OnProSelected has rewired
 * the button.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ZalroRia.DataModels;
using ZalroRia.Utils;

namespace ZalroRia.Controls
{
    /// <summary>
    /// Interaction logic for AcsProUserControl.xaml
    /// </summary>
    public partial class AcsProUserControl : UserControl
    {
        /// <summary>
        /// Per-user registry value names. Only OnProEulaAccept sets the first; both exit paths set
        /// the second.
        /// </summary>
        private const string ProPathSelectedKey = "ProPathSelected";
        private const string ProLandingPageShownKey = "ProLandingPageShown";
        /// <summary>
        /// Path segments handed to LocalizationUtils.GenerateProductPageUrl by the two read-more
        /// handlers.
        /// </summary>
        private const string Acs5ProductPageUrl = "camera-station-5";
        private const string AcsProProductPageUrl = "camera-station-pro";
        private readonly Translations translation = Configuration.AppInfo.Translation;

        public AcsProUserControl()
        {
            InitializeComponent();

            // ACS 5 Pane
            Acs5Header.Text = translation.Acs.Acs5Name;
            AcsProHeader.Text = translation.Acs.AcsProName;
            Acs5SubHeader.Text = translation.AcsProDialog.Acs5SubHeader;
            AcsProSubHeader.Text = translation.AcsProDialog.AcsProSubHeader;
            ContinueWithAcs5Button.Content = translation.AcsProDialog.ContinueButtonText;
            UpgradeToAcsProButton.Content = translation.AcsProDialog.UpgradeButtonText;
            Acs5BulletPoint1Intro.Text = translation.AcsProDialog.Acs5BulletPoint1Intro;
            Acs5BulletPoint1Body.Text = translation.AcsProDialog.Acs5BulletPoint1Body;
            Acs5BulletPoint2Intro.Text = translation.AcsProDialog.Acs5BulletPoint2Intro;
            Acs5BulletPoint2Body.Text = translation.AcsProDialog.Acs5BulletPoint2Body;
            Acs5BulletPoint3Intro.Text = translation.AcsProDialog.Acs5BulletPoint3Intro;
            Acs5BulletPoint3Body.Text = translation.AcsProDialog.Acs5BulletPoint3Body;

            // ACS pro pane
            AcsProBulletPoint1Intro.Text = translation.AcsProDialog.AcsProBulletPoint1Intro;
            AcsProBulletPoint1Body.Text = translation.AcsProDialog.AcsProBulletPoint1Body;
            AcsProBulletPoint2Intro.Text = translation.AcsProDialog.AcsProBulletPoint2Intro;
            AcsProBulletPoint2Body.Text = translation.AcsProDialog.AcsProBulletPoint2Body;
            AcsProBulletPoint3Intro.Text = translation.AcsProDialog.AcsProBulletPoint3Intro;
            AcsProBulletPoint3Body.Text = translation.AcsProDialog.AcsProBulletPoint3Body;
            Acs5ReadMoreText.Text = translation.Common.ReadMore;
            AcsProReadMoreText.Text = translation.Common.ReadMore;

            // Eula pane
            EulaSubHeader.Text = translation.AcsProDialog.EulaLong;
            AcceptEula.Text = translation.AcsProDialog.IAcceptEula;
        }

        /// <summary>
        /// Records only that the page was shown and leaves the path-selected flag untouched.
        /// </summary>
        private void OnLegacySelected(object sender, RoutedEventArgs e)
        {
            RegistryUtils.SetCurrentUserDword(ProLandingPageShownKey, true);
            Window? window = Window.GetWindow(this);
            window?.Close();
        }

        private void OnProSelected(object sender, RoutedEventArgs e)
        {
            // Unsubscribing before subscribing makes the second click accept the license instead
            // of re-entering this method. Disabling the button forces the checkbox to be ticked
            // first.
            UpgradeToAcsProButton.Click -= OnProSelected;
            UpgradeToAcsProButton.Click += OnProEulaAccept;
            UpgradeToAcsProButton.IsEnabled = false;
            // Replaces the feature list with the license pane in the same area of the dialog.
            AcsProFeatures.Visibility = Visibility.Collapsed;
            AcsProEula.Visibility = Visibility.Visible;
            LoadEula();
        }

        private void OnProEulaAccept(object sender, RoutedEventArgs e)
        {
            // Both flags are written before closing, so a later read sees the choice as made.
            RegistryUtils.SetCurrentUserDword(ProLandingPageShownKey, true);
            RegistryUtils.SetCurrentUserDword(ProPathSelectedKey, true);
            Window? window = Window.GetWindow(this);
            window?.Close();
        }

        private void LoadEula()
        {
            // The resource name must match the embedded file exactly. If it does not, the stream
            // is null, the check below skips loading, and the box stays empty.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZalroRia.Resources.LicenseAgreements.AcsProLicenseAgreement.rtf")!)
            {
                if (stream != null)
                {
                    // A range spanning the whole document, loaded as RTF, replaces any existing
                    // content.
                    new TextRange(AcsEulaRichTextBox.Document.ContentStart, AcsEulaRichTextBox.Document.ContentEnd).Load(stream, DataFormats.Rtf);
                }
            }
        }

        /// <summary>
        /// The checkbox alone controls whether the accept button can be pressed.
        /// </summary>
        private void AcsProEulaCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            UpgradeToAcsProButton.IsEnabled = true;
        }

        private void AcsProEulaCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            UpgradeToAcsProButton.IsEnabled = false;
        }

        private void Acs5ReadMore_Click(object sender, RoutedEventArgs e)
        {
            NetworkUtils.OpenUrl(LocalizationUtils.GenerateProductPageUrl(Acs5ProductPageUrl, LocalizationUtils.ProductPageSupportedLocales));
        }

        private void AcsProReadMore_Click(object sender, RoutedEventArgs e)
        {
            NetworkUtils.OpenUrl(LocalizationUtils.GenerateProductPageUrl(AcsProProductPageUrl, LocalizationUtils.ProductPageSupportedLocales));
        }
    }
}
