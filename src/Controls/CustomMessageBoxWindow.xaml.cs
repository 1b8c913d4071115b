/*
 * Shows a draggable message dialog whose caption, message, icon and buttons are chosen by the
 * caller, and reports the pressed button through Result. The constructor hides all four buttons
 * and fills their labels from the current translations, so the caller turns on the ones it wants
 * through the Show properties before showing the window. The window is its own DataContext and
 * raises PropertyChanged for Caption, Message, IconVisibility and MessageBoxType, so bound XAML
 * picks up changes. Each button handler stores a MessageBoxResult and closes the window.
 */
#pragma warning disable CA1416
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ZalroRia.Configuration;
using ZalroRia.DataModels;

namespace ZalroRia.Controls
{
    public partial class CustomMessageBoxWindow : Window, INotifyPropertyChanged
    {
        public enum MessageBoxIcon
        {
            Information,
            Warning,
            Error,
            Question,
            Collapsed,
        }

        #region Properties
        /// <summary>
        /// Each Show property maps straight onto the button's Visibility: true sets Visible and
        /// false sets Collapsed, so reading returns false for a Hidden button too.
        /// </summary>
        public bool ShowYesButton
        {
            get => YesButton.Visibility == Visibility.Visible;
            set => YesButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        public bool ShowNoButton
        {
            get => NoButton.Visibility == Visibility.Visible;
            set => NoButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        public bool ShowOkButton
        {
            get => OkButton.Visibility == Visibility.Visible;
            set => OkButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Drives CancelButton's visibility; together with ShowOkButton it gives an OK and Cancel
        /// pair.
        /// </summary>
        public bool ShowOKCancelButton
        {
            get => CancelButton.Visibility == Visibility.Visible;
            set => CancelButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        private string _caption;

        public string Caption
        {
            get => _caption;
            set
            {
                _caption = value;
                OnPropertyChanged(nameof(Caption));
            }
        }

        /// <summary>
        /// Not set by the constructor, so it stays null until the caller assigns it.
        /// </summary>
        private string _message;

        public string Message
        {
            get => _message;
            set
            {
                _message = value;
                OnPropertyChanged(nameof(Message));
            }
        }

        private Visibility _iconVisibility;

        public Visibility IconVisibility
        {
            get => _iconVisibility;
            set
            {
                _iconVisibility = value;
                OnPropertyChanged(nameof(IconVisibility));
            }
        }

        private MessageBoxIcon _messageBoxType;

        public MessageBoxIcon MessageBoxType
        {
            get => _messageBoxType;
            set
            {
                _messageBoxType = value;
                OnPropertyChanged(nameof(MessageBoxType));
            }
        }
        #endregion Properties

        /// <summary>
        /// Field initializers run before this body, so translation is already filled when the
        /// button labels are set. MessageBoxType must be set before SetIconVisibility, which reads
        /// it.
        /// </summary>
        public CustomMessageBoxWindow(string caption, MessageBoxIcon iconType)
        {
            InitializeComponent();
            Caption = caption;

            DataContext = this;
            MessageBoxType = iconType;

            YesButton.Content = translation.Common.Yes;
            NoButton.Content = translation.Common.No;
            OkButton.Content = translation.Common.Ok;
            CancelButton.Content = translation.Common.Cancel;
            // All buttons start hidden, so the caller must enable the ones it wants.
            ShowYesButton = false;
            ShowNoButton = false;
            ShowOkButton = false;
            ShowOKCancelButton = false;

            SetIconVisibility();
        }

        /// <summary>
        /// Only switches the matching icon to Visible and never hides any; Collapsed matches no
        /// case, so it turns no icon on.
        /// </summary>
        private void SetIconVisibility()
        {
            switch (MessageBoxType)
            {
                case MessageBoxIcon.Information:
                    InformationRegular.Visibility = Visibility.Visible;
                    break;
                case MessageBoxIcon.Warning:
                    WarningRegular.Visibility = Visibility.Visible;
                    break;
                case MessageBoxIcon.Error:
                    ErrorRegular.Visibility = Visibility.Visible;
                    break;
                case MessageBoxIcon.Question:
                    QuestionRegular.Visibility = Visibility.Visible;
                    break;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stays at the default MessageBoxResult.None if the window is closed by anything other
        /// than the handlers below.
        /// </summary>
        public MessageBoxResult Result { get; set; }

        private readonly Translations translation = AppInfo.Translation;

        #region Buttons

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }

        /// <summary>
        /// The close control reports Cancel, the same as the Cancel button, so callers can't tell
        /// the two apart.
        /// </summary>
        private void CloseMsgBox_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }

        /// <summary>
        /// DragMove throws unless the left button is down, hence the check; it lets the user move
        /// the window by dragging this grid.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        #endregion Buttons
    }
}
