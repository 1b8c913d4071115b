/*
 * A user control that edits a dotted four-part address in four text boxes, FirstSegment through
 * LastSegment, and keeps them in sync with a two-way Address property. Key handling filters input
 * and moves focus between boxes: focus advances when a box is full or Right or a period is pressed
 * at its end, and goes back when Left or Backspace is pressed at its start. Each text change
 * rebuilds Address and copies it into static fields. Each text change also checks every segment's
 * range and shows a modal ErrorPopUpIP for an out-of-range value, then overwrites it with a limit.
 * The static fields are shared by every instance and read elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalroRia
{
    /// <summary>
    /// Interaction logic for IPTextboxDNS2.xaml
    /// </summary>
    public partial class IPTextboxDNS2 : UserControl
    {
        /// <summary>
        /// The last out-of-range number found by the text-change check, kept for the popup. It is
        /// shared by every instance of the control.
        /// </summary>
        public static int getNumber { get; set; }
        /// <summary>
        /// Set to true when the first segment fails its check. Nothing in this class sets it back
        /// to false.
        /// </summary>
        public static bool getNumberBool = false;
        public static int getNumber255 { get; set; }
        /// <summary>
        /// Set to true when the second, third or last segment fails its check. Nothing in this
        /// class resets it.
        /// </summary>
        public static bool getNumberBool255 = false;
        /// <summary>
        /// The rebuilt Address, copied only when the Address update is not suppressed.
        /// </summary>
        public static string dns2Content { get; set; }
        /// <summary>
        /// The joined segment text, rewritten at the end of every text change, after any range
        /// corrections.
        /// </summary>
        public static string getDns2Number { get; set; }
        /// <summary>
        /// True while AddressChanged writes the segments, so the TextChanged handler does not
        /// rebuild Address from half-written boxes.
        /// </summary>
        private bool _suppressAddressUpdate;
        /// <summary>
        /// The four boxes in left-to-right order. MoveFocusToPreviousSegment uses positions in this
        /// list to find the box before the current one.
        /// </summary>
        private readonly List<TextBox> _segments = new List<TextBox>();

        /// <summary>
        /// Only the top-row digit keys are listed. Numeric keypad keys match no branch in the key
        /// handler, so they fall through to the last branch and are blocked.
        /// </summary>
        private static readonly List<Key> DigitKeys = new List<Key>
        {
            Key.D0, Key.D1, Key.D2, Key.D3, Key.D4, Key.D5, Key.D6, Key.D7, Key.D8, Key.D9
        };

        private static readonly List<Key> MoveForwardKeys = new List<Key>
        {
            Key.Right
        };

        private static readonly List<Key> MoveBackwardKeys = new List<Key>
        {
            Key.Left
        };
        private static readonly System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("/b");

        /// <summary>
        /// Tab and Delete pass through without any change to focus.
        /// </summary>
        private static readonly List<Key> OtherAllowedKeys = new List<Key>
        {
            Key.Tab, Key.Delete
        };

        public IPTextboxDNS2()
        {
            InitializeComponent();

            // The order of these adds sets the segment indexes that AddressChanged fills and that
            // backward navigation uses.
            _segments.Add(FirstSegment);
            _segments.Add(SecondSegment);
            _segments.Add(ThirdSegment);
            _segments.Add(LastSegment);
        }

        /// <summary>
        /// Two-way by default, so a plain binding writes typed changes back to the source.
        /// </summary>
        public static readonly DependencyProperty AddressProperty =
            DependencyProperty.Register(
                "Address",
                typeof(string),
                typeof(IPTextboxDNS2),
                new FrameworkPropertyMetadata(null, AddressChanged)
                { BindsTwoWayByDefault = true });

        /// <summary>
        /// Splits the new value on periods and writes the parts into the boxes in order. For
        /// example, "8.8.4" gives "8", "8", "4", "" and the empty last box. Parts after the fourth
        /// are ignored. A null value leaves the boxes unchanged.
        /// </summary>
        private static void AddressChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var ipTextbox = dependencyObject as IPTextboxDNS2;
            if (e.NewValue is string address && ipTextbox != null)
            {
                // Each Text assignment below raises TextChanged. The flag stops those events from
                // setting Address again while the loop runs. The range checks in that handler
                // still run.
                ipTextbox._suppressAddressUpdate = true;
                var digits = address.Split('.');
                for (var addressIndex = 0; addressIndex < ipTextbox._segments.Count; addressIndex++)
                {
                    ipTextbox._segments[addressIndex].Text = addressIndex < digits.Length ? digits[addressIndex] : string.Empty;
                }
                ipTextbox._suppressAddressUpdate = false;
            }
        }

        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }

        /// <summary>
        /// Sends each key to a cancel test and a focus-move helper. The cancel test runs first,
        /// while the caret is still in the box that got the key.
        /// </summary>
        private void UIElement_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (DigitKeys.Contains(e.Key))
            {
                // When the box is full with the caret at its end, the digit is consumed and the
                // keystroke only moves focus.
                e.Handled = ShouldCancelDigitKeyPress();
                HandleDigitPress();
            }
            else if (MoveBackwardKeys.Contains(e.Key))
            {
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
                // Backspace is never cancelled here. The key only moves focus when the caret sits
                // at the start of the box.
                HandleBackspaceKeyPress();
            }
            else if (e.Key == Key.OemPeriod)
            {
                // A period is never typed into a box. It only acts as a "next segment" key.
                e.Handled = true;
                HandlePeriodKeyPress();
            }
            else
            {
                // Any other key is blocked unless it is a clipboard or select-all shortcut, Tab or
                // Delete.
                e.Handled = !AreOtherAllowedKeysPressed(e);
            }
        }

        private bool AreOtherAllowedKeysPressed(KeyEventArgs e)
        {
            // Any of these letters passes while Control is held, whatever other modifiers are also
            // down.
            return (e.Key == Key.C && (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)
                || (e.Key == Key.V && (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)
                || (e.Key == Key.A && (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)
                || (e.Key == Key.X && (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)
                || OtherAllowedKeys.Contains(e.Key);
        }

        /// <summary>
        /// Moves on only when the box already holds three characters, the caret is at position 3
        /// and nothing is selected. With a selection, the digit replaces it instead.
        /// </summary>
        private void HandleDigitPress()
        {
            var focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            if (focusedTextBox != null &&
                focusedTextBox.Text.Length == 3
                && focusedTextBox.CaretIndex == 3
                && focusedTextBox.SelectedText.Length == 0)
            {
                MoveFocusToNextSegment(focusedTextBox);
            }
        }

        /// <summary>
        /// Uses the same test as HandleDigitPress, so the digit is cancelled in exactly the case
        /// where focus moves on.
        /// </summary>
        private bool ShouldCancelDigitKeyPress()
        {
            var focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            return focusedTextBox != null && focusedTextBox.Text.Length == 3 && focusedTextBox.CaretIndex == 3
                && focusedTextBox.SelectedText.Length == 0;
        }

        /// <summary>
        /// Rebuilds the Address and stores it in dns2Content, e.g. boxes "10", "", "", "" give
        /// "10...".
        /// </summary>
        public void TextBoxBase_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_suppressAddressUpdate)
            {
                // Empty boxes still give their periods. For example, "192", "", "", "" gives
                // "192...".
                Address = $"{FirstSegment.Text}.{SecondSegment.Text}.{ThirdSegment.Text}.{LastSegment.Text}";
                dns2Content = Address;
            }

            //Text change event Securities and limitation prevention below!
            int tempNumber;
            // Non-numeric or empty text fails TryParse and skips the check. Pasted text such as
            // "-5" parses and is checked.
            if (int.TryParse(FirstSegment.Text, out tempNumber))
            {
                // If successfully Parsed from a String to an int
                // It's Over based range error window
                if (!(System.Text.RegularExpressions.Regex.IsMatch(FirstSegment.Text, @"\b(1?[0-9]{1,2}|2[01][0-9]|22[0-3])\b")) || tempNumber < 1)
                {
                    // The first segment is accepted only for 1 to 223. For example, "224" fails
                    // because the pattern has no match on the whole number, and "0" matches the
                    // pattern but fails the test for less than 1.
                    Window window = new Window
                    {
                        Width = 420,
                        Height = 180,
                        Margin = new Thickness(10),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.None,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        ShowInTaskbar = false
                    };

                    window.Content = new ErrorPopUpIP();

                    getNumber = tempNumber;
                    ErrorPopUpIP.errorBindingText = tempNumber.ToString();

                    getNumberBool = true;
                    // Blocks until the popup closes. The correction below runs only after that.
                    window.ShowDialog();

                    // Setting Text raises TextChanged again inside this call. That nested run sees
                    // the corrected value, passes the check and rebuilds Address.
                    FirstSegment.Text = "223";
                    FirstSegment.SelectionStart = 0;
                    FirstSegment.SelectionLength = FirstSegment.Text.Length;
                    // A value below 1 is first set to "223" and then to "1", so the lower limit
                    // wins.
                    if (tempNumber < 1)
                    {
                        FirstSegment.Text = "1";
                        FirstSegment.SelectionStart = 0;
                        FirstSegment.SelectionLength = FirstSegment.Text.Length;
                    }
                }

                Console.WriteLine("Hello World!-1");
            }
            if (int.TryParse(SecondSegment.Text, out tempNumber))
            {
                // The middle and last segments accept 0 to 255, matched against the whole text.
                // For example, "256" fails and is replaced with "255".
                if (!(System.Text.RegularExpressions.Regex.IsMatch(SecondSegment.Text, @"^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$")))
                {
                    Window window = new Window
                    {
                        Width = 420,
                        Height = 180,
                        Margin = new Thickness(10),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.None,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        ShowInTaskbar = false
                    };

                    window.Content = new ErrorPopUpIP();

                    getNumber = tempNumber;
                    ErrorPopUpIP.errorBindingText = tempNumber.ToString();

                    getNumberBool255 = true;
                    window.ShowDialog();

                    // The new value is fully selected, so the next digit typed replaces it.
                    SecondSegment.Text = "255";
                    SecondSegment.SelectionStart = 0;
                    SecondSegment.SelectionLength = SecondSegment.Text.Length;
                }
            }
            if (int.TryParse(ThirdSegment.Text, out tempNumber))
            {
                if (!(System.Text.RegularExpressions.Regex.IsMatch(ThirdSegment.Text, @"^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$")))
                {
                    Window window = new Window
                    {
                        Width = 420,
                        Height = 180,
                        Margin = new Thickness(10),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.None,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        ShowInTaskbar = false
                    };

                    window.Content = new ErrorPopUpIP();

                    getNumber = tempNumber;
                    ErrorPopUpIP.errorBindingText = tempNumber.ToString();

                    getNumberBool255 = true;
                    window.ShowDialog();

                    // Same check and correction as the second segment.
                    ThirdSegment.Text = "255";
                    ThirdSegment.SelectionStart = 0;
                    ThirdSegment.SelectionLength = ThirdSegment.Text.Length;
                }
            }
            if (int.TryParse(LastSegment.Text, out tempNumber))
            {
                if (!(System.Text.RegularExpressions.Regex.IsMatch(LastSegment.Text, @"^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$")))
                {
                    Window window = new Window
                    {
                        Width = 420,
                        Height = 180,
                        Margin = new Thickness(10),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.None,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        ShowInTaskbar = false
                    };

                    window.Content = new ErrorPopUpIP();

                    getNumber = tempNumber;
                    ErrorPopUpIP.errorBindingText = tempNumber.ToString();

                    getNumberBool255 = true;
                    window.ShowDialog();

                    // Same check and correction as the second segment. Focus never moves past this
                    // box.
                    LastSegment.Text = "255";
                    LastSegment.SelectionStart = 0;
                    LastSegment.SelectionLength = LastSegment.Text.Length;
                }
            }

            // Auto-advance after any text change. Typing the third digit of "192" leaves the caret
            // at 3 and moves on to the next box.
            var focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            if (focusedTextBox != null && focusedTextBox.Text.Length == 3 && focusedTextBox.CaretIndex == 3)
            {
                MoveFocusToNextSegment(focusedTextBox);
            }

            Console.WriteLine(FirstSegment.Text.ToString() + "." + SecondSegment.Text.ToString() + "." + ThirdSegment.Text.ToString() + "." + LastSegment.Text.ToString());
            // Built from the boxes after any corrections above, so it can differ from dns2Content
            // when a box was reset.
            getDns2Number = FirstSegment.Text.ToString() + "." + SecondSegment.Text.ToString() + "." + ThirdSegment.Text.ToString() + "." + LastSegment.Text.ToString();
        }

        /// <summary>
        /// Left is cancelled only at the start of a box, where its normal caret move would have no
        /// effect.
        /// </summary>
        private bool ShouldCancelBackwardKeyPress()
        {
            var focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            return focusedTextBox != null && focusedTextBox.CaretIndex == 0;
        }

        /// <summary>
        /// With a selection, Backspace deletes the selection and focus stays put.
        /// </summary>
        private void HandleBackspaceKeyPress()
        {
            var focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            if (focusedTextBox != null && focusedTextBox.CaretIndex == 0
                && focusedTextBox.SelectedText.Length == 0)
            {
                MoveFocusToPreviousSegment(focusedTextBox);
            }
        }

        /// <summary>
        /// Pairs with ShouldCancelBackwardKeyPress, using the same caret-at-0 test.
        /// </summary>
        private void HandleBackwardKeyPress()
        {
            var focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            if (focusedTextBox != null && focusedTextBox.CaretIndex == 0)
            {
                MoveFocusToPreviousSegment(focusedTextBox);
            }
        }

        /// <summary>
        /// Cancels Right only at caret 3. A shorter box, such as "10" with the caret at 2, is not
        /// cancelled, but HandleForwardKeyPress still moves focus.
        /// </summary>
        private bool ShouldCancelForwardKeyPress()
        {
            var focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            return focusedTextBox != null && focusedTextBox.CaretIndex == 3;
        }

        /// <summary>
        /// Uses "caret at end of text" rather than position 3, so Right moves on from a box of any
        /// length.
        /// </summary>
        private void HandleForwardKeyPress()
        {
            var focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            if (focusedTextBox != null && focusedTextBox.CaretIndex == focusedTextBox.Text.Length)
            {
                MoveFocusToNextSegment(focusedTextBox);
            }
        }

        /// <summary>
        /// An empty box keeps focus, so pressing a period twice does not skip a segment.
        /// </summary>
        private void HandlePeriodKeyPress()
        {
            var focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;
            if (focusedTextBox != null && focusedTextBox.Text.Length > 0
                && focusedTextBox.CaretIndex == focusedTextBox.Text.Length)
            {
                MoveFocusToNextSegment(focusedTextBox);
            }
        }

        /// <summary>
        /// The current box must be one of the four segments, because its list index is used to find
        /// the box before it.
        /// </summary>
        private void MoveFocusToPreviousSegment(TextBox currentTextBox)
        {
            if (!ReferenceEquals(currentTextBox, FirstSegment))
            {
                var currentIndex = _segments.FindIndex(box => ReferenceEquals(box, currentTextBox));
                var previousTextBox = _segments[currentIndex - 1];

                currentTextBox.SelectionLength = 0;
                // Relies on the keyboard navigation order reaching the previous segment. The caret
                // is then placed at the end of that box's text, so editing carries on from the
                // right.
                currentTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                previousTextBox.CaretIndex = previousTextBox.Text.Length;
            }
        }

        private void MoveFocusToNextSegment(TextBox currentTextBox)
        {
            if (!ReferenceEquals(currentTextBox, LastSegment))
            {
                // Clearing the selection first keeps the old box from showing a highlighted
                // selection after it loses focus.
                currentTextBox.SelectionLength = 0;
                // Moves by keyboard navigation order, so the next segment must follow this box in
                // that order.
                currentTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        private void DataObject_OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes without text, such as images or files, are rejected.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
            {
                e.CancelCommand();
                return;
            }

            var text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;

            if (!Int32.TryParse(text, out _))
            {
                e.CancelCommand();
            }
        }

        public void FirstSegment_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            
        }
    }
}
