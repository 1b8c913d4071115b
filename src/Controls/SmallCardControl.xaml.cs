/*
 * A small card control that adds an optional action button and a status indicator to the base
 * card. Its dependency properties hold the button's enabled state, visibility, text, icon template
 * and icon visibility, plus the indicator's visibility and style, for the markup to bind to. A
 * click on the button is passed to subscribers through ButtonClicked. Callers change the
 * indicator's look with UpdateStatusIndicator, which first clears any running opacity animation.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace ZalroRia.Controls
{
    public partial class SmallCardControl : BaseCardControl
    {
        // Dependency properties for button control
        public static readonly DependencyProperty IsButtonEnabledProperty =
            DependencyProperty.Register("IsButtonEnabled", typeof(bool),
                typeof(SmallCardControl), new PropertyMetadata(true));

        /// <summary>
        /// Defaults to Collapsed, so the button stays hidden until a caller sets it to Visible,
        /// while IsButtonEnabled defaults to true.
        /// </summary>
        public static readonly DependencyProperty IsButtonVisibleProperty =
            DependencyProperty.Register("IsButtonVisible", typeof(Visibility),
                typeof(BaseCardControl), new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty ButtonTextProperty =
            DependencyProperty.Register("ButtonText", typeof(string),
                typeof(BaseCardControl), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ButtonIconContentProperty =
            DependencyProperty.Register("ButtonIconContent", typeof(DataTemplate),
                typeof(BaseCardControl), new PropertyMetadata(null));

        public static readonly DependencyProperty ButtonIconVisibilityProperty =
            DependencyProperty.Register("ButtonIconVisibility", typeof(Visibility),
                typeof(BaseCardControl), new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Collapsed by default, so the indicator takes no layout space until it is shown.
        /// </summary>
        public static readonly DependencyProperty StatusIndicatorVisibilityProperty =
            DependencyProperty.Register("StatusIndicatorVisibility", typeof(Visibility),
                typeof(SmallCardControl), new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty StatusIndicatorStyleProperty =
            DependencyProperty.Register("StatusIndicatorStyle", typeof(Style),
                typeof(SmallCardControl), new PropertyMetadata(null));

        public event EventHandler ButtonClicked;

        public SmallCardControl()
        {
            InitializeComponent();
        }

        public bool IsButtonEnabled
        {
            get => (bool)GetValue(IsButtonEnabledProperty);
            set => SetValue(IsButtonEnabledProperty, value);
        }

        public Visibility IsButtonVisible
        {
            get => (Visibility)GetValue(IsButtonVisibleProperty);
            set => SetValue(IsButtonVisibleProperty, value);
        }

        public string ButtonText
        {
            get => (string)GetValue(ButtonTextProperty);
            set => SetValue(ButtonTextProperty, value);
        }

        public DataTemplate ButtonIconContent
        {
            get => (DataTemplate)GetValue(ButtonIconContentProperty);
            set => SetValue(ButtonIconContentProperty, value);
        }

        public Visibility ButtonIconVisibility
        {
            get => (Visibility)GetValue(ButtonIconVisibilityProperty);
            set => SetValue(ButtonIconVisibilityProperty, value);
        }

        public Visibility StatusIndicatorVisibility
        {
            get => (Visibility)GetValue(StatusIndicatorVisibilityProperty);
            set => SetValue(StatusIndicatorVisibilityProperty, value);
        }

        public Style StatusIndicatorStyle
        {
            get => (Style)GetValue(StatusIndicatorStyleProperty);
            set => SetValue(StatusIndicatorStyleProperty, value);
        }

        private void StopStatusIndicatorAnimation()
        {
            // Stop any ongoing animation
            StatusIndicator.BeginAnimation(OpacityProperty, null);
            // Passing null to BeginAnimation removes the opacity animation, so the element falls
            // back to its local value; setting Opacity to 1 leaves it fully opaque instead of at a
            // faded value.
            StatusIndicator.Opacity = 1;
        }

        public void UpdateStatusIndicator(Style style)
        {
            // Runs first so that an opacity animation from the previous style does not carry over
            // to the new one.
            StopStatusIndicatorAnimation();

            // Make indicator visible and reset visibility
            StatusIndicator.Visibility = Visibility.Hidden;
            // Assigning null first makes the style apply again even when the same Style object is
            // passed, because setting a dependency property to its current value changes nothing.
            StatusIndicator.Style = null;
            StatusIndicator.Style = style;
            // The indicator stays Hidden, which keeps its layout space, until the new style is in
            // place.
            StatusIndicator.Visibility = Visibility.Visible;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The null check lets the click go through safely when no handler is attached;
            // subscribers receive the card itself as sender.
            ButtonClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
