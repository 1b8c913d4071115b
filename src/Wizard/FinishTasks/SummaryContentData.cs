/*
 * Displays one wizard task's summary. Setting Task replaces the control's DataContext with that
 * task. The constructor fills the header and tooltip labels from the app's translation table. The
 * more-details button switches between the network data grid and the plain content and skipped
 * texts, and swaps the chevron icon to match.
 */
using System.Windows;
using System.Windows.Controls;

using ZalroRia.DataModels;
using ZalroRia.Wizard.Interfaces;
using ZalroRia.Configuration;

namespace ZalroRia.Wizard.FinishTasks
{
    public partial class SummaryContentData : UserControl
    {
        /// <summary>
        /// OnTaskChanged runs on every new Task value, so the DataContext always follows Task,
        /// including when it is set to null.
        /// </summary>
        public static readonly DependencyProperty TaskProperty =
            DependencyProperty.Register(nameof(Task), 
                typeof(IWizardTask), typeof(SummaryContentData),
                new PropertyMetadata(null, OnTaskChanged));

        public IWizardTask Task
        {
            get => (IWizardTask)GetValue(TaskProperty);
            set => SetValue(TaskProperty, value);
        }

        private readonly Translations translation = AppInfo.Translation;

        public SummaryContentData()
        {
            InitializeComponent();

            SkippedText.Text = "(" + translation.Wizard.NoChange + ")";
            IpAddressHeader.Text = translation.Wizard.IpAddress;
            SubnetMaskHeader.Text = translation.Wizard.SubnetMask;   
            DefaultGatewayHeader.Text = translation.Wizard.Gateway;   
            DnsPreferredHeader.Text = translation.SwitchDashBoard.PrimaryDns;   
            DnsAlternateHeader.Text = translation.SwitchDashBoard.SecondaryDns; 

            TooltipMoreDetails.Content = translation.Wizard.MoreDetails;
            TooltipAppliedSuccessfully.Content = translation.Wizard.AppliedSuccessfully;
            TooltipNothingChanged.Content = translation.Wizard.NothingChanged;
            TooltipFailedToApply.Content = translation.Wizard.FailedToApply;

        }

        private static void OnTaskChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as SummaryContentData;
            control.DataContext = e.NewValue;
        }

        private void MoreDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            // The next two lines read the grid's state before it is toggled, so they must stay
            // ahead of it. A collapsed grid is about to open, so these texts collapse; a visible
            // grid is about to close, so they reappear.
            ContentDataText.Visibility = NetworkDataGrid.Visibility == Visibility.Collapsed 
                ? Visibility.Collapsed : Visibility.Visible;

            SkippedText.Visibility = NetworkDataGrid.Visibility == Visibility.Collapsed 
                ? Visibility.Collapsed : Visibility.Visible;

            NetworkDataGrid.Visibility = NetworkDataGrid.Visibility == Visibility.Collapsed 
                ? Visibility.Visible : Visibility.Collapsed;


            // Read after the toggle: a now-visible grid gets the up chevron and a collapsed grid
            // gets the down chevron.
            MoreDetailsChevron.IconTemplate = NetworkDataGrid.Visibility == Visibility.Collapsed
                ? (ControlTemplate)FindResource("Telvonex.Icons.Arrow.Chevron.Down")
                : (ControlTemplate)FindResource("Telvonex.Icons.Arrow.Chevron.Up");
        }
    }
}
