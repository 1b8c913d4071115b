/*
 * Shows the product's manual page: the constructor fills the localized labels, and the Loaded
 * handler decides where the manual link points and draws a QR code. The online address is used
 * when NetworkUtils reports internet access; otherwise a local PDF under the project's Manuals
 * folder is used if it exists; otherwise there is no link. That choice is stored in
 * _userManualUrl, which the hyperlink click handler reads. The QR code always encodes the online
 * address, whatever the connection state.
 */
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.Utils;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ZalroRia.Pages
{
    public partial class ManualPage : Page
    {
        /// <summary>
        /// Set in Page_Loaded. It stays null when neither the online address nor the local PDF is
        /// available, and a null value hides the hyperlink.
        /// </summary>
        string _userManualUrl = null;
        private readonly Translations translation = AppInfo.Translation;

        public ManualPage()
        {
            InitializeComponent();

            // Localize texts
            ManualPageTitle.Text = translation.ManualPage.Title;
            ProductTitle.Text = NvrModel.ModelName;

            // Word order depends on the language: for "ja" the model name comes before the
            // translated text, and for every other language it comes after.
            LearnMore.Text = LanguageUtils.Language == "ja" ? $"{NvrModel.ModelName}{translation.ManualPage.Text}" : $"{translation.ManualPage.Text}{NvrModel.ModelName}";

            ManualHyperlink.Text = translation.ManualPage.Hyperlink;

            // Link resolution happens on Loaded rather than here, so the internet and file checks
            // run when the page is shown instead of when it is constructed.
            Loaded += Page_Loaded;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // online manual
            string baseUrl = "https://help.contoso.example/";
            string googleTranslatedUrl = LocalizationUtils.GenerateWebUrl(baseUrl, NvrModel.WebUrl, LocalizationUtils.OnlineManualSupportedLocales);
            
            string localManualPath = Path.Combine(AppInfo.ProjectPath, "Manuals\\", NvrModel.WebUrl + ".pdf");

            bool internetAvailable = NetworkUtils.IsInternetAvailable;
            bool fileExists = File.Exists(localManualPath);

            // Priority order is the online address, then the local PDF path, then null. For
            // example, offline with the PDF present gives the file path, and OpenUrl receives that
            // path unchanged.
            _userManualUrl = internetAvailable ? googleTranslatedUrl : fileExists ? localManualPath : null;

            GenerateQRCode(QRCodeImage, googleTranslatedUrl);
            
            OpenManualHyperLink.Visibility = !string.IsNullOrEmpty(_userManualUrl) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OpenManualHyperLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(_userManualUrl))
                {
                    NetworkUtils.OpenUrl(_userManualUrl);
                }
            }
            catch (Exception ex)
            {
                // Errors from opening the link are shown in a message box and do not reach the
                // caller.
                UIManager.MessageBox($"An error occurred while opening the manual: {ex.Message}", translation.Common.Error, MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
            }
        }

        private void GenerateQRCode(System.Windows.Controls.Image control, string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new ArgumentException("URL cannot be null or empty", nameof(url));
            }

            CommonUtils.GenerateQRCode(control, url);
        }
    }
}
