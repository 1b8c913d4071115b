/*
 * Shows a support page with three localized links (contact, product page and FAQ), each as text, a
 * tooltip, a button that opens it and a QR code drawn when its image loads. It also creates a
 * server report: the button marks a shared task state as running, gathers and zips information on
 * a background thread, and re-enables itself when the state ends. The page also subscribes to a
 * completion event on that shared state, so its button reflects completions raised through that
 * event.
 */
using QRCoder;
using QRCoder.Xaml;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZalroRia
{
    public partial class SupportPage : Page
    {
        private readonly string ProductPageUrl;
        private readonly string ContactSupportUrl;
        private readonly string FaqSupportUrl;

        private readonly Rootobject translation = App.Translation;

        public SupportPage()
        {
            InitializeComponent();

            Loaded += SupportPage_Loaded;

            // Static event: each constructed page adds its own handler.
            Utils.ServerReportTaskState.ServerReportTaskCompleted += OnServerReportCompleted;

            // The product URL starts from the model's WebUrl and the product locale list; the
            // contact and FAQ URLs below share one base and the support locale list, differing
            // only in path.
            ProductPageUrl = Utils.LocalizationUtils.GenerateProductPageUrl(Utils.MyModel.WebUrl, Utils.LocalizationUtils.ProductPageSupportedLocales);
            ContactSupportUrl = Utils.LocalizationUtils.GenerateWebUrl("https://www.vendor.example/", "support", Utils.LocalizationUtils.SupportPageSupportedLocales);
            FaqSupportUrl = Utils.LocalizationUtils.GenerateWebUrl("https://www.vendor.example/", "support/faq", Utils.LocalizationUtils.SupportPageSupportedLocales);

            // Japanese puts the model name before the translated title, other languages after it,
            // so the translation text has to read correctly in that position.
            if (Utils.LanguageUtils.Language == "ja")
            {
                SupportTitle.Text = Utils.MyModel.ModelName + translation.support.title;
            }
            else
            {
                SupportTitle.Text = translation.support.title + Utils.MyModel.ModelName;
            }
            ContactSupportText.Text = translation.support.contact;
            ContactSupportURL.Text = ContactSupportUrl;
            ContactSupportURLToolTip.Text = ContactSupportUrl;

            ProductPageText.Text = translation.support.product;
            ProductPageURL.Text = ProductPageUrl;
            ProductPageURLToolTip.Text = ProductPageUrl;

            FaqText.Text = translation.support.faq;
            FaqPageUrl.Text = FaqSupportUrl;
            FaqPageUrlToolTip.Text = FaqSupportUrl;
        }

        private void OpenContactButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.NetworkUtils.OpenUrl(ContactSupportUrl);
        }

        private void OpenProductPageButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.NetworkUtils.OpenUrl(ProductPageUrl);
        }

        private void OpenFaqButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.NetworkUtils.OpenUrl(FaqSupportUrl);
        }

        private void GenerateQRCode(System.Windows.Controls.Image control, string url)
        {

            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            // ECC level Q lets the code be read with roughly a quarter of its modules damaged;
            // GetGraphic(200) draws each module 200 units wide.
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);

            XamlQRCode qrCode = new XamlQRCode(qrCodeData);
            control.Source = qrCode.GetGraphic(200);
        }
        private void ContactSupport_Loaded(object sender, RoutedEventArgs e)
        {
            // Reads the URL from the TextBlock set in the constructor, which holds the same string
            // as the field.
            GenerateQRCode(ContactSupport, ContactSupportURL.Text);
        }

        private void ProductPage_Loaded(object sender, RoutedEventArgs e)
        {
            GenerateQRCode(ProductPage, ProductPageURL.Text);
        }

        private void FAQ_Loaded(object sender, RoutedEventArgs e)
        {
            GenerateQRCode(FaqPage, FaqPageUrl.Text);
        }
        private void SupportPage_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateServerReportButtonState();
        }

        private async void CreateServerReportButton_Click(object sender, RoutedEventArgs e)
        {
            var serverReportManager = new Utils.ServerReportManager();
            // Marking the state running and refreshing the button before the await disables it, so
            // a second click cannot start another report while this one runs.
            Utils.ServerReportTaskState.StartServerReportTask();
            UpdateServerReportButtonState();

            try
            {
                // Task.Run keeps the gathering off the UI thread; exceptions rethrown by the await
                // are shown in a message box.
                await Task.Run(() => serverReportManager.GatherAndZipInformation());
            }
            catch (Exception ex)
            {
                UIManager.MessageBox("An error occurred while creating a server report: " + ex.Message, "Error", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Error);
            }
            finally
            {
                // finally runs on success or failure, so the state returns to idle and the button
                // is re-enabled either way.
                Utils.ServerReportTaskState.EndServerReportTask();
                UpdateServerReportButtonState();
            }
        }

        private void UpdateServerReportButtonState()
        {
            CreateServerReportButton.IsEnabled = !Utils.ServerReportTaskState.IsServerReportRunning;
        }

        private void OnServerReportCompleted()
        {
            // This method will be called when the server report is completed
            // Make sure to use Dispatcher for UI updates
            if (!Dispatcher.CheckAccess())
            {
                // Invoke is synchronous; the re-entered call has access and falls through to the
                // update.
                Dispatcher.Invoke(() => OnServerReportCompleted());
                return;
            }

            UpdateServerReportButtonState();
        }
    }
}
