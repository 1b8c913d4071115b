using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System;
using Microsoft.Win32;
using System.Windows.Media;

namespace ZalroRia
{
    /// <summary>
    /// Interaction logic for IPTextboxSubnet.xaml
    /// </summary>
    public partial class IPTextboxSubnet : UserControl
    {
        /// <summary>
        /// We keep track of all the segments by putting them in a list. This is a technical approach:
        /// all textbox-handling codes can use "magic" index numbers to know which segment they're handling.
        /// We could use an enum to make it more readable, but that's kind of pointless since everyone knows
        /// indexes 0-3 represent segments 1-4.
        /// </summary>
        private readonly List<TextBox> _segments;

        /// <summary>
        /// Only the main-row digit keys are listed, so number-pad digits reach the final branch
        /// below and are cancelled.
        /// </summary>
        private readonly static List<Key> DigitKeys = new List<Key>
        {
            Key.D0, Key.D1, Key.D2, Key.D3, Key.D4, Key.D5, Key.D6, Key.D7, Key.D8, Key.D9,
        };
        private readonly static List<Key> MoveForwardKeys = new List<Key>
        {
            Key.Right,
        };
        private readonly static List<Key> MoveBackwardKeys = new List<Key>
        {
            Key.Left,
        };
        /// <summary>
        /// Tab and Delete pass through untouched, so Tab keeps normal focus traversal and Delete
        /// edits inside the current segment.
        /// </summary>
        private readonly static List<Key> OtherAllowedKeys = new List<Key>
        {
            Key.Tab, Key.Delete,
        };
        /// <summary>
        /// These statics are shared by every instance of this control, so the last edit in any
        /// instance overwrites them.
        /// </summary>
        public static int getNumber { get; set; }
        public static int getNumber255 { get; set; }
        public static bool getNumberBool = false;
        public static bool getNumberBool255 = false;
        public static string subnetContent { get; set; }
        public static string getSubnetNumber { get; set; }



        /// <summary>
        /// The add order below fixes index 0 to 3 as first to last segment, which the caret
        /// placement in MoveFocusToPreviousSegment relies on.
        /// </summary>
        public IPTextboxSubnet()
        {
            InitializeComponent();

            _segments = new List<TextBox>();

            _segments.Add(this.FirstSegment);
            _segments.Add(this.SecondSegment);
            _segments.Add(this.ThirdSegment);
            _segments.Add(this.LastSegment);
        }

        /// <summary>
        /// Track if we should proceed filling address fields into the textboxes.
        /// </summary>
        private bool _suppressAddressUpdate = false;

        /// <summary>
        /// When an address is changed, update the textboxes accordingly.
        /// </summary>
        private static void AddressChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var me = dependencyObject as IPTextboxSubnet;

            // An address with fewer than four dot-separated parts fills only the leading boxes;
            // the remaining boxes are cleared, and parts beyond the fourth are ignored.
            if (e.NewValue is string newAddress && me != null)
            {
                // Each Text assignment below raises TextChanged; the flag stops that handler from
                // rebuilding Address from half-filled boxes while the fill is in progress.
                me._suppressAddressUpdate = true;

                // Update the segments with the new address, using the ordering-dependent list of textboxes.
                var octets = newAddress.Split('.');
                for (int segment = 0; segment < me._segments.Count; segment++)
                {
                    me._segments[segment].Text = segment < octets.Length ? octets[segment] : string.Empty;
                }
                me._suppressAddressUpdate = false;
            }

        }

        /// <summary>
        /// Fill all the segments with this address.
        /// </summary>
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register("Address",
            typeof(string), typeof(IPTextboxSubnet), new FrameworkPropertyMetadata(null, AddressChanged)
            { BindsTwoWayByDefault = true });
        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }

        private static readonly Regex regex = new Regex(@"/b");


        /// <summary>
        /// PreviewKeyDown runs before the key changes the text, so setting e.Handled here keeps the
        /// key out of the box entirely.
        /// </summary>
        private void UIElement_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (DigitKeys.Contains(e.Key))
            {
                // We typed a number. Is this number okay that this point? Or should we cancel it?
                e.Handled = ShouldCancelDigitKeyPress();

                // Either way, maybe we're going to need to move on to the next segment.
                HandleDigitPress();
            }
            else if (MoveBackwardKeys.Contains(e.Key))
            {
                // At caret 0 the arrow is swallowed and focus jumps to the previous segment
                // instead.
                e.Handled = ShouldCancelBackwardKeyPress();
                HandleBackwardKeyPress();
            }
            else if (MoveForwardKeys.Contains(e.Key))
            {
                e.Handled = ShouldCancelForwardKeyPress();
                HandleForwardKeyPress();
            }
            else if (e.Key == Key.Back)
            {
                // Special case: there's no desire to cancel a "backspace" keypress, we only want
                // to move to the previous segment if we're already on the far-left digit of this segment.
                HandleBackspaceKeyPress();
            }
            else if (e.Key == Key.OemPeriod)
            {
                // Special case: Always cancel a period. The only time this will have an effect is when
                // the cursor is in the far-right digit of a segment, and we'll move to the next segment.
                e.Handled = true;
                // Focus moves only when the segment is non-empty and the caret is at its end;
                // otherwise the period is simply dropped.
                HandlePeriodKeyPress();

            }
            else if (AreOtherAllowedKeysPressed(e))
            {
                e.Handled = false;
            }
            else
            {
                // Cancel all other keypresses.
                e.Handled = true;
            }


        }

        /// <summary>
        /// The mask test also accepts these letters with Control plus other modifiers, such as
        /// Ctrl+Shift+V; pasted content is still checked in DataObject_OnPasting.
        /// </summary>
        private bool AreOtherAllowedKeysPressed(KeyEventArgs e)
        {
            return
              ((e.Key == Key.C) && ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)) ||
              ((e.Key == Key.V) && ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)) ||
              ((e.Key == Key.A) && ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)) ||
              ((e.Key == Key.X) && ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)) ||
              (OtherAllowedKeys.Contains(e.Key))
            ;
        }

        /// <summary>
        /// After entering a digit, there's a chance we'll want to skip to the next segment.
        /// </summary>
        private void HandleDigitPress()
        {
            // This runs during PreviewKeyDown and sees the text before the digit lands, so it
            // moves only out of an already full segment. The jump after typing the third digit
            // happens in TextBoxBase_OnTextChanged.
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            if (currentTextBox != null &&
                (currentTextBox.Text.Length == 3) &&
                (currentTextBox.CaretIndex == 3 && currentTextBox.SelectedText.Length == 0))
            {
                MoveFocusToNextSegment(currentTextBox);
            }
        }

        /// <summary>
        /// A digit is cancelled when the segment already holds three digits
        /// and the caret sits at its end with nothing selected.
        /// </summary>
        private bool ShouldCancelDigitKeyPress()
        {
            // When this returns true, the digit is dropped rather than carried into the next
            // segment, even though HandleDigitPress still moves focus there.
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            if (currentTextBox != null &&
                (currentTextBox.Text.Length == 3) &&
                (currentTextBox.CaretIndex == 3 && currentTextBox.SelectedText.Length == 0))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// When the user manually changes the value in any of the address segment textboxes,
        /// update the value of the Address.
        /// </summary>
        public void TextBoxBase_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!this._suppressAddressUpdate)
            {
                this.Address = String.Format("{0}.{1}.{2}.{3}", FirstSegment.Text,
                SecondSegment.Text, ThirdSegment.Text, LastSegment.Text);
                // subnetContent receives the Address value rebuilt from this edit.
                subnetContent = Address;
            }


            int i = 0;
            // TryParse fails on an empty segment, so empty segments skip the range check. The
            // regex accepts 0 to 255 with up to three digits, including leading zeros such as
            // "007". Example: "256" parses to 256, fails the regex, the popup is shown, and the
            // box becomes "255". A pasted "-5" also parses, fails the regex and ends as "255".
            if (int.TryParse(FirstSegment.Text, out i))
            {
                if (!Regex.IsMatch(FirstSegment.Text, "^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$")) //This regex helps making sure that the textbox does not get an input bigger than 255.
                {
                    // The borderless, transparent popup is created anew for each rejected value.
                    Window MessageBoxPopUp = new Window
                    {
                        Width = 420.0,
                        Height = 180,
                        Margin = new Thickness(10),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.None,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        ShowInTaskbar = false,

                        Content = new ErrorPopUpIP(),
                    };
                    getNumber = i;
                    ErrorPopUpIP.errorSubnetBindingText = i.ToString();
                    getNumberBool255 = true;
                    // ShowDialog blocks until the popup closes, so the box is reset only after the
                    // user dismisses it.
                    MessageBoxPopUp.ShowDialog();

                    // Assigning "255" raises TextChanged again, and that nested pass rebuilds
                    // Address with the clamped value. Selecting all afterwards lets the next digit
                    // typed replace it.
                    FirstSegment.Text = "255";
                    FirstSegment.SelectionStart = 0;
                    FirstSegment.SelectionLength = FirstSegment.Text.Length;
                }
            }

            if (int.TryParse(SecondSegment.Text, out i))
            {
                if (!Regex.IsMatch(SecondSegment.Text, "^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$")) //This regex helps making sure that the textbox does not get an input bigger than 255.
                {
                    Window MessageBoxPopUp = new Window
                    {
                        Width = 420.0,
                        Height = 180,
                        Margin = new Thickness(10),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.None,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        ShowInTaskbar = false,

                        Content = new ErrorPopUpIP(),
                };
                    getNumber = i;
                    ErrorPopUpIP.errorSubnetBindingText = i.ToString();
                    getNumberBool255 = true;
                    MessageBoxPopUp.ShowDialog();
                    
                    SecondSegment.Text = "255";
                    SecondSegment.SelectionStart = 0;
                    SecondSegment.SelectionLength = SecondSegment.Text.Length;
                }
            }

            if (int.TryParse(ThirdSegment.Text, out i))
            {
                if (!Regex.IsMatch(ThirdSegment.Text, "^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$")) //This regex helps making sure that the textbox does not get an input bigger than 255.
                {
                    Window MessageBoxPopUp = new Window
                    {
                        Width = 420.0,
                        Height = 180,
                        Margin = new Thickness(10),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.None,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        ShowInTaskbar = false,

                        Content = new ErrorPopUpIP(),
                    };
                    getNumber = i;
                    ErrorPopUpIP.errorSubnetBindingText = i.ToString();
                    getNumberBool255 = true;
                    MessageBoxPopUp.ShowDialog();

                    ThirdSegment.Text = "255";
                    ThirdSegment.SelectionStart = 0;
                    ThirdSegment.SelectionLength = ThirdSegment.Text.Length;
                }
            }

            if (int.TryParse(LastSegment.Text, out i))
            {
                if (!Regex.IsMatch(LastSegment.Text, "^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$")) //This regex helps making sure that the textbox does not get an input bigger than 255.
                {
                    Window MessageBoxPopUp = new Window
                    {
                        Width = 420.0,
                        Height = 180,
                        Margin = new Thickness(10),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.None,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        ShowInTaskbar = false,

                        Content = new ErrorPopUpIP(),
                };
                    getNumber = i;
                    getNumberBool255 = true;
                    ErrorPopUpIP.errorSubnetBindingText = i.ToString();
                    MessageBoxPopUp.ShowDialog();

                    LastSegment.Text = "255";
                    LastSegment.SelectionStart = 0;
                    LastSegment.SelectionLength = LastSegment.Text.Length;
                }
            }
            // This runs after the text has changed, so the third digit typed moves focus on at
            // once. It has no selection check, unlike HandleDigitPress.
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            if (currentTextBox != null &&
                (currentTextBox.Text.Length == 3) &&
                (currentTextBox.CaretIndex == 3))
            {
                MoveFocusToNextSegment(currentTextBox);
            }
            Console.WriteLine(FirstSegment.Text.ToString() + '.' + SecondSegment.Text.ToString() + '.' + ThirdSegment.Text.ToString() + '.' + LastSegment.Text.ToString());
            // Empty segments leave empty slots here; for example "192", "", "1" and "" give
            // "192..1.".
            getSubnetNumber = FirstSegment.Text.ToString() + '.' + SecondSegment.Text.ToString() + '.' + ThirdSegment.Text.ToString() + '.' + LastSegment.Text.ToString();
        }

        /// <summary>
        /// We'll cancel any left-arrow that's on the far-left digit of a segment.
        /// </summary>
        private bool ShouldCancelBackwardKeyPress()
        {
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            // Returning true swallows the left arrow at caret 0, so the caret does not stay stuck
            // while focus moves back.
            if ((currentTextBox != null) && (currentTextBox.CaretIndex == 0))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Press backspace: Focus on the preceding segment
        /// </summary>
        private void HandleBackspaceKeyPress()
        {
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            // Backspace moves focus back only with the caret at 0 and nothing selected; any other
            // backspace just edits the current segment.
            if (currentTextBox != null &&
                (currentTextBox.CaretIndex == 0) &&
                (currentTextBox.SelectedText.Length == 0))
            {
                MoveFocusToPreviousSegment(currentTextBox);
            }
        }

        /// <summary>
        /// Press left arrow: focus on preceding segment
        /// </summary>
        private void HandleBackwardKeyPress()
        {
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            if ((currentTextBox != null) && (currentTextBox.CaretIndex == 0))
            {
                MoveFocusToPreviousSegment(currentTextBox);
            }
        }

        /// <summary>
        /// No arrow moving should occur if the arrow is buried in the middle of a segment - it should "wrap" around
        /// when you use an arrow key to exit the segment instead.
        /// </summary>
        private bool ShouldCancelForwardKeyPress()
        {
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            // This tests caret index 3, but HandleForwardKeyPress tests for the end of the text.
            // In a shorter segment such as "12", the right arrow at the end still moves focus
            // without being cancelled.
            if ((currentTextBox != null) && (currentTextBox.CaretIndex == 3))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// When the user presses right arrow with the keyboard cursor after the last segment,
        /// move the cursor to the next segment.
        /// </summary>
        private void HandleForwardKeyPress()
        {
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            if (currentTextBox != null &&
                (currentTextBox.CaretIndex == currentTextBox.Text.Length))
            {
                MoveFocusToNextSegment(currentTextBox);
            }
        }

        /// <summary>
        /// When the user presses the period key, skip to the next segment (and make sure there's something in this one)
        /// </summary>
        private void HandlePeriodKeyPress()
        {
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            if (currentTextBox != null &&
                (currentTextBox.Text.Length > 0) &&
                currentTextBox.CaretIndex == currentTextBox.Text.Length)
            {
                MoveFocusToNextSegment(currentTextBox);
            }
        }

        private void MoveFocusToPreviousSegment(TextBox currentTextBox)
        {
            // The first segment has no predecessor, so the focus request is skipped.
            if (currentTextBox == FirstSegment)
            {
                return;
            }

            // Focus moves by tab order; the list lookup is only used to place the caret afterwards.
            var textboxIndex = _segments.FindIndex(box => box == currentTextBox) - 1;

            // The selection is cleared before leaving, so the box does not keep highlighted text.
            currentTextBox.SelectionLength = 0;
            currentTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));

            // The caret is placed at the end of the previous box; for "168" it lands at index 3,
            // so a following backspace deletes the "8".
            _segments[textboxIndex].CaretIndex = _segments[textboxIndex].Text.Length;
        }

        private void MoveFocusToNextSegment(TextBox currentTextBox)
        {
            // Leaving the last segment is left to normal Tab handling; no automatic jump happens
            // out of this control.
            if (currentTextBox != LastSegment)
            {
                currentTextBox.SelectionLength = 0;
                currentTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Used to validate pasting: only whole numbers are accepted.
        /// </summary>
        private void DataObject_OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
            {
                int i = 0;
                if (!int.TryParse(e.SourceDataObject.GetData(DataFormats.UnicodeText) as string, out i))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                // Non-text paste data is always cancelled.
                e.CancelCommand();
            }
        }

        public void FirstSegment_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            
        }
    }
}
