/*
 * Fills the manual page's labels from the loaded translation and opens a manual when the button is
 * clicked. If a network check succeeds, it builds an online address for the current model.
 * Otherwise it looks for a local HTML file. When neither gives a location, it shows a message box
 * instead.
 */
using ZalroRia.Utils;
using System.IO;

namespace ZalroRia
{
    /// <summary>
    /// Interaction logic for ManualPage.xaml
    /// </summary>
    public partial class ManualPage
    {
        private readonly Rootobject translation = App.Translation;
        public ManualPage()
        {
            this.InitializeComponent();
            // Japanese puts the model name before the translated text. Every other language
            // appends the model name after it.
            if (LanguageUtils.Language == "ja")
            {
                manualLink.Text = MyModel.ModelName + this.translation.manual.text;
            }
            else
            {
                manualLink.Text = this.translation.manual.text + MyModel.ModelName;
            }

            manualTitle.Text = this.translation.manual.title;
            manualHyperlink.Text = this.translation.manual.hyperlink;
        }

        /// <summary>
        /// Opens online manual if the network is available.
        /// </summary>
        public void OpenManuals()
        {
            // uri stays null on each failure path, so the final check opens nothing once a message
            // box has been shown.
            string uri = null;
            if (NetworkUtils.CheckForConnection("vendor.example"))
            {
                // GenerateWebUrl can return null or empty for this model's URL and the supported
                // locale list. That case is reported here, and the later check skips opening.
                uri = LocalizationUtils.GenerateWebUrl("https://help.vendor.example/", MyModel.WebUrl, LocalizationUtils.OnlineManualSupportedLocales);
                if (string.IsNullOrEmpty(uri))
                {
                    UIManager.MessageBox("Online manual not available.", "", System.Windows.MessageBoxButton.OK,
                        CustomMessageBoxWindow.MessageBoxIcon.Collapsed,
                        false,
                        false);
                }
            }
            else
            {
                // The offline path is always the en.html file inside a folder named after the
                // model's PiaId, whatever the UI language. App.projectPath must end with a
                // separator, or the concatenation will not form a valid path.
                var path = App.projectPath + @"Manuals\" + MyModel.PiaId.ToString() + @"\en.html";
                if (File.Exists(path))
                    uri = path;
                else
                    UIManager.MessageBox("No offline manual available.", "", System.Windows.MessageBoxButton.OK,
                        CustomMessageBoxWindow.MessageBoxIcon.Collapsed,
                        false,
                        false);
            }

            if (!string.IsNullOrEmpty(uri))
                NetworkUtils.OpenUrl(uri);
        }


        private void OpenManualButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenManuals();
        }
    }
}
