/*
 * Runs a five-page slideshow of network topology pictures with Previous/Next buttons, arrow-key
 * navigation and page indicators. The field _currentImageIndex is the single piece of shared
 * state, and only the navigation handlers change it. After each move, SetImage loads the matching
 * picture and UpdateUIBasedOnState adjusts the buttons from the index's position.
 * UpdateUIBasedOnState then calls UpdatePageSpecificBehavior, which resets every page-dependent
 * element and applies the content for the page mapped from the index. The image list, the PageId
 * order and the five indicators have to stay in the same order for pictures and texts to match.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Utils;

namespace ZalroRia.Controls
{
    public partial class NetworkTopologyControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Position of the current image within the list; it only decides which navigation button
        /// is hidden.
        /// </summary>
        private enum UIState
        {
            FirstImage,
            MiddleImage,
            LastImage
        }

        /// <summary>
        /// Pages in display order; GetCurrentPageId maps image index n to the n-th member, so this
        /// order must match _imagePaths.
        /// </summary>
        private enum PageId
        {
            Closed,
            Open,
            Independent,
            Existing,
            Corporate
        }

        /// <summary>
        /// Zero-based position into _imagePaths, which the navigation handlers keep within 0 to
        /// Count-1.
        /// </summary>
        private int _currentImageIndex = 0;
        private readonly Translations translation = AppInfo.Translation;
        private readonly List<Uri> _imagePaths = new List<Uri>
        {
            new Uri("pack://application:,,,/Pictures/Topology/nvr-topology-closed.png", UriKind.Absolute),
            new Uri("pack://application:,,,/Pictures/Topology/nvr-topology-open.png", UriKind.Absolute),
            new Uri("pack://application:,,,/Pictures/Topology/nvr-topology-independent.png", UriKind.Absolute),
            new Uri("pack://application:,,,/Pictures/Topology/nvr-topology-existing.png", UriKind.Absolute),
            new Uri("pack://application:,,,/Pictures/Topology/nvr-topology-corporate.png", UriKind.Absolute)
        };

        public NetworkTopologyControl()
        {
            InitializeComponent();

            // Making the control focusable and focusing it on Loaded lets it receive the arrow
            // keys before anything inside it has been clicked.
            this.Focusable = true;
            this.Loaded += (s, e) => Keyboard.Focus(this);
            this.PreviewKeyDown += PageControl_PreviewKeyDown;

            this.CloseWindowButton.Content = translation.Common.Close;

            SetImage();
            UpdateUIBasedOnState(GetCurrentUIState());
        }

        private void PageControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The arrow keys reuse the button handlers, so the same bounds checks apply; pressing
            // Left on the first page does nothing.
            if (e.Key == Key.Left)
            {
                PreviousImage_Click(this, new RoutedEventArgs());
                // Marking the preview event handled keeps the arrow press from also reaching key
                // handling inside child elements.
                e.Handled = true;
            }
            else if (e.Key == Key.Right)
            {
                NextImage_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void SetImage()
        {
            // The guard keeps the indexer below from throwing on an empty list.
            if (_imagePaths.Count == 0) return;
            try
            {
                // If loading throws, the error box is shown and the previously displayed picture
                // stays in place.
                NvrTopologyImageOpen.Source = new System.Windows.Media.Imaging.BitmapImage(_imagePaths[_currentImageIndex]);
            }
            catch (Exception ex)
            {
                UIManager.MessageBox(
                    $"Failed to load image: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    CustomMessageBoxWindow.MessageBoxIcon.Error,
                    false,
                    false,
                    false);
            }
        }

        /// <summary>
        /// With five images, index 0 gives FirstImage, index 4 gives LastImage and indices 1 to 3
        /// give MiddleImage. The first check wins, so a one-image list would report FirstImage.
        /// </summary>
        private UIState GetCurrentUIState()
        {
            if (_currentImageIndex == 0) return UIState.FirstImage;
            if (_currentImageIndex == _imagePaths.Count - 1) return UIState.LastImage;
            return UIState.MiddleImage;
        }

        private PageId GetCurrentPageId()
        {
            // Any index outside 0 to 4 falls back to the Closed page content.
            return _currentImageIndex switch
            {
                0 => PageId.Closed,
                1 => PageId.Open,
                2 => PageId.Independent,
                3 => PageId.Existing,
                4 => PageId.Corporate,
                _ => PageId.Closed
            };
        }

        /// <summary>
        /// Both buttons are first made visible and enabled, then only the button that cannot move
        /// past the current end is hidden, and the page content is applied last.
        /// </summary>
        private void UpdateUIBasedOnState(UIState state)
        {
            // Reset button states
            PreviousImageButton.IsEnabled = true;
            NextImageButton.IsEnabled = true;
            PreviousImageButton.Visibility = Visibility.Visible;
            NextImageButton.Visibility = Visibility.Visible;

            // Hide both grids - each page shows exactly one
            NvrTopologyImageClosedGrid.Visibility = Visibility.Collapsed;
            NvrTopologyImageOpenGrid.Visibility = Visibility.Collapsed;

            // Adjust based on state
            switch (state)
            {
                case UIState.FirstImage:
                    PreviousImageButton.IsEnabled = false;
                    PreviousImageButton.Visibility = Visibility.Collapsed;
                    break;
                case UIState.LastImage:
                    NextImageButton.IsEnabled = false;
                    NextImageButton.Visibility = Visibility.Collapsed;
                    break;
            }

            // The page content runs after the button logic, so a page case can still hide a
            // button, as the Closed page does.
            UpdatePageSpecificBehavior(GetCurrentPageId());
        }

        /// <summary>
        /// Every element that pages toggle is reset to a common baseline before the switch, so each
        /// case sets only what differs. Without the reset, images, legends and indicators from the
        /// previously shown page would remain.
        /// </summary>
        private void UpdatePageSpecificBehavior(PageId pageId)
        {
            // Reset page indicator states
            PageIndicator1.Tag = false;
            PageIndicator2.Tag = false;
            PageIndicator3.Tag = false;
            PageIndicator4.Tag = false;
            PageIndicator5.Tag = false;

            // FindResource throws if a key is not found in the control's resource lookup, so these
            // three keys must be reachable.
            var normalBrush = (Brush)FindResource("Telvonex.Brushes.TextElement.Normal");
            var blueBrush = (Brush)FindResource("ForegroundBlueBrand");
            var yellowBrush = (Brush)FindResource("ForegroundYellowBrand");

            ContentGrid.Visibility = Visibility.Visible;
            BuiltInSwitchTooltip.Visibility = Visibility.Visible;
            TelvonexCameraStationProTooltip.Visibility = Visibility.Visible;
            CloudSwitchUplinkImage.Visibility = Visibility.Collapsed;
            CloudServerUplinkImage.Visibility = Visibility.Collapsed;
            PoeDeviceImage.Visibility = Visibility.Collapsed;
            PoeDeviceImageBlue.Visibility = Visibility.Collapsed;
            QRCodeImage.Visibility = Visibility.Visible;
            LegendTextFirst.Text = string.Empty;
            LegendTextSecond.Text = string.Empty;
            LegendTextThird.Text = string.Empty;
            LegendTextFirst.Foreground = normalBrush;
            LegendTextSecond.Foreground = normalBrush;
            LegendTextThird.Foreground = normalBrush;
            this.NvrTopologyImageClosedGrid.Visibility = Visibility.Collapsed;
            this.NvrTopologyImageOpenGrid.Visibility = Visibility.Collapsed;
            // Only the last page sets Close as the default button, which resets on every other
            // page.
            this.CloseWindowButton.IsDefault = false;

            // The manual link is built from a base address, the model's web URL and the supported
            // locales. Each scenario page appends its own section anchor and renders the result as
            // a QR code.
            var onlineManualLocale = LocalizationUtils.GenerateWebUrl(
                "https://help.recorder.example/",
                NvrModel.WebUrl,
                LocalizationUtils.OnlineManualSupportedLocales);
            var wizardForScenarioB = onlineManualLocale + "#setup-examples";
            var wizardForScenarioC = onlineManualLocale + "#setup-in-an-existing-network";
            var wizardForScenarioD = onlineManualLocale + "#setup-in-a-corporate-network";

            switch (pageId)
            {
                // The overview page hides the QR code and both tooltips and shows the
                // closed-device grid instead of the open one.
                case PageId.Closed:
                    this.HeaderText.Content = translation.Wizard.DeviceOverview;
                    this.SubText.Text = translation.Wizard.DeviceDescription;
                    this.BuiltInSwitchTooltip.Visibility = Visibility.Collapsed;
                    this.TelvonexCameraStationProTooltip.Visibility = Visibility.Collapsed;
                    this.NvrTopologyImageClosedGrid.Visibility = Visibility.Visible;
                    this.QRCodeImage.Visibility = Visibility.Collapsed;
                    this.PreviousImageButton.Visibility = Visibility.Collapsed;
                    PageIndicator1.Tag = true;
                    break;

                // This page has no QR link, and its legend lines stay empty from the reset above.
                case PageId.Open:
                    this.HeaderText.Content = translation.Wizard.InternalConnectivity;
                    this.SubText.Text = translation.Wizard.ConnectivityExplanation;
                    this.BuiltInSwitchTooltip.Visibility = Visibility.Visible;
                    this.NvrTopologyImageOpenGrid.Visibility = Visibility.Visible;
                    this.QRCodeImage.Visibility = Visibility.Collapsed;
                    PageIndicator2.Tag = true;
                    break;

                // From this page on, a scenario link is rendered into QRCodeImage, which the reset
                // left visible.
                case PageId.Independent:
                    this.HeaderText.Content = translation.Wizard.IndependentSurveillanceNetwork;
                    this.SubText.Text = translation.Wizard.IndependentNetworkDescription;
                    this.NvrTopologyImageOpenGrid.Visibility = Visibility.Visible;
                    this.TelvonexCameraStationProTooltip.Visibility = Visibility.Visible;
                    this.PoeDeviceImage.Visibility = Visibility.Visible;
                    CommonUtils.GenerateQRCode(this.QRCodeImage, wizardForScenarioB);
                    this.LegendTextFirst.Text = translation.Wizard.LegendDeviceNetwork;
                    this.LegendTextSecond.Text = translation.Wizard.LegendDhcpServerStatus;
                    this.LegendTextFirst.Foreground = yellowBrush;
                    PageIndicator3.Tag = true;
                    break;

                // This is the only page that fills all three legend lines, with yellow and blue
                // highlighting the first two.
                case PageId.Existing:
                    this.HeaderText.Content = translation.Wizard.ExistingCorporateNetwork;
                    this.SubText.Text = translation.Wizard.ExistingNetworkDescription;
                    this.NvrTopologyImageOpenGrid.Visibility = Visibility.Visible;
                    this.BuiltInSwitchTooltip.Visibility = Visibility.Visible;
                    this.TelvonexCameraStationProTooltip.Visibility = Visibility.Visible;
                    this.CloudServerUplinkImage.Visibility = Visibility.Visible;
                    this.PoeDeviceImage.Visibility = Visibility.Visible;
                    CommonUtils.GenerateQRCode(this.QRCodeImage, wizardForScenarioC);
                    this.LegendTextFirst.Text = translation.Wizard.LegendCorporateNetwork;
                    this.LegendTextSecond.Text = translation.Wizard.LegendExternalNetwork;
                    this.LegendTextThird.Text = translation.Wizard.LegendDhcpServerStatusExisting;
                    this.LegendTextFirst.Foreground = yellowBrush;
                    this.LegendTextSecond.Foreground = blueBrush;
                    PageIndicator4.Tag = true;
                    break;

                // This page uses the blue PoE device image in place of the plain one and makes
                // Close the default button, since no Next step follows.
                case PageId.Corporate:
                    this.HeaderText.Content = translation.Wizard.CorporateNetworkEnvironment;
                    this.SubText.Text = translation.Wizard.CorporateNetworkDescription;
                    this.NvrTopologyImageOpenGrid.Visibility = Visibility.Visible;
                    this.CloudSwitchUplinkImage.Visibility = Visibility.Visible;
                    this.PoeDeviceImageBlue.Visibility = Visibility.Visible;
                    CommonUtils.GenerateQRCode(this.QRCodeImage, wizardForScenarioD);
                    this.LegendTextFirst.Text = translation.Wizard.LegendCorporateNetworkDeployment;
                    this.LegendTextSecond.Text = translation.Wizard.LegendDhcpServerStatusDisabled;
                    this.LegendTextFirst.Foreground = blueBrush;
                    PageIndicator5.Tag = true;
                    this.CloseWindowButton.IsDefault = true;
                    break;
            }
        }

        private void PreviousImage_Click(object sender, RoutedEventArgs e)
        {
            // The check keeps the index from going below zero, so a click or Left press on the
            // first page changes nothing.
            if (_currentImageIndex > 0)
            {
                _currentImageIndex--;
                SetImage();
                UpdateUIBasedOnState(GetCurrentUIState());
            }
        }

        private void NextImage_Click(object sender, RoutedEventArgs e)
        {
            // With five images the index stops at 4, so further Next presses leave the page
            // unchanged.
            if (_currentImageIndex < _imagePaths.Count - 1)
            {
                _currentImageIndex++;
                SetImage();
                UpdateUIBasedOnState(GetCurrentUIState());
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // GetWindow returns null when the control is not hosted in a window, and then
                // nothing is closed; any exception from closing is only logged.
                var parentWindow = Window.GetWindow(this);
                parentWindow?.Close();
            }
            catch (Exception ex)
            {
                Log.Error($"An error occurred while trying to close the window: {ex}");
            }
        }
    }
}
