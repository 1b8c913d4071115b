/*
 * Provides a WPF control for entering a dotted four-part number, such as a subnet mask, across
 * four text boxes that act as one field. A key filter and a paste filter decide what can be typed
 * or pasted into each box, and they move focus between boxes at their edges. Every text change
 * joins the four boxes into the two-way bindable Address property. It also writes the joined text
 * to static properties shared by all instances. A box holding a number that is not 0 to 255 opens
 * a modal error popup and is then reset to 255.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalroRia
{
    /// <summary>
    /// Interaction logic for IPTextboxSubnet2.xaml
    /// </summary>
    public partial class IPTextboxSubnet2 : UserControl
    {
        /// <summary>
        /// Only the top-row digit keys are listed, so numeric keypad digits do not match here and
        /// fall through to the blocked-key branch of UIElement_OnPreviewKeyDown.
        /// </summary>
        private static readonly List<Key> DigitKeys = new List<Key>
        {
            Key.D0, Key.D1, Key.D2, Key.D3, Key.D4,
            Key.D5, Key.D6, Key.D7, Key.D8, Key.D9
        };

        private static readonly List<Key> MoveForwardKeys = new List<Key>
        {
            Key.Right
        };

        private static readonly List<Key> MoveBackwardKeys = new List<Key>
        {
            Key.Left
        };

        private static readonly List<Key> OtherAllowedKeys = new List<Key>
        {
            Key.Tab, Key.Delete
        };

        /// <summary>
        /// Receives the rejected number each time a segment fails the 0–255 check, just before the
        /// popup opens; as a static it is shared by every instance of the control.
        /// </summary>
        public static int getNumber { get; set; }
        public static int getNumber255 { get; set; }
        //output the number of the subnet in the text box
        public static string getSubnetNumber { get; set; }


        public static bool getNumberBool = false;
        /// <summary>
        /// Set true each time a segment is rejected, before the popup is shown.
        /// </summary>
        public static bool getNumberBool255 = false;


        /// <summary>
        /// Holds the boxes in order First, Second, Third, Last; AddressChanged maps dot-separated
        /// parts by this index, and MoveFocusToPreviousSegment uses it to find the box before the
        /// current one.
        /// </summary>
        private readonly List<TextBox> _segments = new List<TextBox>();

        /// <summary>
        /// BindsTwoWayByDefault lets a plain binding receive the joined string that
        /// TextBoxBase_OnTextChanged writes back whenever a box changes.
        /// </summary>
        public static readonly DependencyProperty AddressProperty =
          DependencyProperty.Register(
            "Address",
            typeof(string),
            typeof(IPTextboxSubnet2),
            new FrameworkPropertyMetadata(null, AddressChanged) { BindsTwoWayByDefault = true });

        //for subnet
        public static string subnetContent { get; set; }
        private static readonly System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"/b");


        /// <summary>
        /// True only while AddressChanged is writing into the boxes, so the TextChanged events
        /// those writes raise do not rebuild Address from half-updated boxes.
        /// </summary>
        private bool _suppressAddressUpdate;

        public IPTextboxSubnet2()
        {
            InitializeComponent();
            // The segment fields exist only after InitializeComponent has loaded the XAML, so the
            // list must be filled after that call.
            _segments.Add(FirstSegment);
            _segments.Add(SecondSegment);
            _segments.Add(ThirdSegment);
            _segments.Add(LastSegment);
        }

        private static void AddressChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var control = dependencyObject as IPTextboxSubnet2;
            var newValue = e.NewValue as string;

            if (newValue != null && control != null)
            {
                // The flag brackets the writes below; if it were not set, each box write would
                // reassign Address mid-loop and re-enter this callback.
                control._suppressAddressUpdate = true;
                var parts = newValue.Split('.');

                for (int i = 0; i < control._segments.Count; i++)
                {
                    // Each dot-separated part goes into the segment at the same index; parts
                    // beyond the fourth are ignored, and with fewer parts the remaining segments
                    // are cleared.
                    control._segments[i].Text = i < parts.Length ? parts[i] : string.Empty;
                }

                control._suppressAddressUpdate = false;
            }
        }

        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            // SetValue runs AddressChanged when the value differs, which splits the string back
            // into the four boxes.
            set { SetValue(AddressProperty, value); }
        }

        private void UIElement_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (DigitKeys.Contains(e.Key))
            {
                // The cancel decision is taken before the Handle call, because the Handle call may
                // move focus and both read whichever box is focused. Example: a box holding "192"
                // with the caret at 3 swallows the digit and then passes focus on, so the digit is
                // dropped.
                e.Handled = ShouldCancelDigitKeyPress();
                HandleDigitPress();
            }
            else if (MoveBackwardKeys.Contains(e.Key))
            {
                // With the caret at position 0, Left is swallowed and focus moves to the previous
                // box instead.
                e.Handled = ShouldCancelBackwardKeyPress();
                HandleBackwardKeyPress();
            }
            else if (MoveForwardKeys.Contains(e.Key))
            {
                // The cancel test checks caret index 3, but the move test checks the caret at the
                // end of the text. In "12" with the caret at 2, Right is not swallowed but focus
                // still moves to the next box.
                e.Handled = ShouldCancelForwardKeyPress();
                HandleForwardKeyPress();
            }
            else if (e.Key == Key.Back)
            {
                // Backspace is never marked handled; at caret 0 with no selection only focus moves
                // back.
                HandleBackspaceKeyPress();
            }
            else if (e.Key == Key.OemPeriod)
            {
                // A period is always swallowed, so it can never appear inside a box; it only acts
                // as a way to advance.
                e.Handled = true;
                HandlePeriodKeyPress();
            }
            else
            {
                // Every key not matched above is blocked unless AreOtherAllowedKeysPressed accepts
                // it.
                e.Handled = !AreOtherAllowedKeysPressed(e);
            }
            
        }

        private bool AreOtherAllowedKeysPressed(KeyEventArgs e)
        {
            // Accepts copy, paste, select-all and cut when Control is among the held modifiers,
            // plus Tab and Delete with any modifiers.
            return (e.Key == Key.C && (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)
                   || (e.Key == Key.V && (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)
                   || (e.Key == Key.A && (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)
                   || (e.Key == Key.X && (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)
                   || OtherAllowedKeys.Contains(e.Key);
        }

        private void HandleDigitPress()
        {
            TextBox focusedElement = FocusManager.GetFocusedElement(this) as TextBox;

            // The focus moves on only when the box is full at 3 characters, the caret is at the
            // end, and nothing is selected; with a selection the digit replaces it in place.
            if (focusedElement != null && focusedElement.Text.Length == 3 && focusedElement.CaretIndex == 3 &&
                focusedElement.SelectedText.Length == 0)
            {
                MoveFocusToNextSegment(focusedElement);
            }

        }
        private bool ShouldCancelDigitKeyPress()
        {
            TextBox focusedElement = FocusManager.GetFocusedElement(this) as TextBox;

                return focusedElement != null && focusedElement.Text.Length == 3 && focusedElement.CaretIndex == 3 &&
                       focusedElement.SelectedText.Length == 0;
        }
        

        public void TextBoxBase_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_suppressAddressUpdate)
            {
                // Rebuilds Address from all four boxes even if some are empty, e.g. "255..0." when
                // the second and last boxes are blank.
                Address = $"{FirstSegment.Text}.{SecondSegment.Text}.{ThirdSegment.Text}.{LastSegment.Text}";
                //here is the output of control
                subnetContent = Address;
            }

            Window window;
            // Each box is checked on its own: text that int.TryParse accepts but that fails the
            // pattern is rejected. The pattern allows 0 to 255 in at most three digits, with
            // leading zeros, so "007" passes while "256", "1234" or a pasted "-5" fail. Empty text
            // does not parse and is skipped.
            if (int.TryParse(FirstSegment.Text, out int num))
            {
                if (!(System.Text.RegularExpressions.Regex.IsMatch(FirstSegment.Text, @"^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$")))
                {
                    window = new Window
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
                        Background = System.Windows.Media.Brushes.Transparent,
                        ShowInTaskbar = false,

                        Content = new ErrorPopUpIP()
                    };
                    // Shares the rejected value through static members before ShowDialog, so they
                    // are set while the modal popup is open.
                    getNumber = num;
                    ErrorPopUpIP.errorSubnetBindingText = num.ToString();
                    getNumberBool255 = true;
                    // ShowDialog blocks until the popup closes, and only then is the box
                    // corrected.
                    window.ShowDialog();

                    // Setting Text raises TextChanged again from inside this handler, so Address
                    // is rebuilt with "255" in place of the rejected value. The whole text is then
                    // selected, so the next digit typed replaces it.
                    FirstSegment.Text = "255";
                    FirstSegment.SelectionStart = 0;
                    FirstSegment.SelectionLength = FirstSegment.Text.Length;
                }
            }
            if (int.TryParse(SecondSegment.Text, out num))
            {
                if (!(System.Text.RegularExpressions.Regex.IsMatch(SecondSegment.Text, @"^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$")))
                {
                    window = new Window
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
                        Background = System.Windows.Media.Brushes.Transparent,
                        ShowInTaskbar = false,

                        Content = new ErrorPopUpIP()
                    };
                    getNumber = num;
                    ErrorPopUpIP.errorSubnetBindingText = num.ToString();
                    getNumberBool255 = true;
                    window.ShowDialog();




                    SecondSegment.Text = "255";
                    SecondSegment.SelectionStart = 0;
                    SecondSegment.SelectionLength = SecondSegment.Text.Length;
                }
            }
            if (int.TryParse(ThirdSegment.Text, out num))
            {
                if (!(System.Text.RegularExpressions.Regex.IsMatch(ThirdSegment.Text, @"^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$")))
                {
                    window = new Window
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
                        Background = System.Windows.Media.Brushes.Transparent,
                        ShowInTaskbar = false,

                        Content = new ErrorPopUpIP()
                    };
                    getNumber = num;
                    ErrorPopUpIP.errorSubnetBindingText = num.ToString();
                    getNumberBool255 = true;
                    window.ShowDialog();




                    ThirdSegment.Text = "255";
                    ThirdSegment.SelectionStart = 0;
                    ThirdSegment.SelectionLength = ThirdSegment.Text.Length;
                }

            }
            if (int.TryParse(LastSegment.Text, out num))
            {
                if (!(System.Text.RegularExpressions.Regex.IsMatch(LastSegment.Text, @"^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$")))
                {
                    window = new Window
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
                        Background = System.Windows.Media.Brushes.Transparent,
                        ShowInTaskbar = false,

                        Content = new ErrorPopUpIP()
                    };
                    getNumber = num;
                    getNumberBool255 = true;
                    ErrorPopUpIP.errorSubnetBindingText = num.ToString();
                    window.ShowDialog();



                    LastSegment.Text = "255";
                    LastSegment.SelectionStart = 0;
                    LastSegment.SelectionLength = LastSegment.Text.Length;
                }

            }

            // Auto-advance after typing: when the focused box reaches three characters with the
            // caret at the end, e.g. after typing the "2" of "192", focus moves to the next box.
            TextBox focusedElement = FocusManager.GetFocusedElement(this) as TextBox;

            if (focusedElement != null && focusedElement.Text.Length == 3 && focusedElement.CaretIndex == 3)
            {
                MoveFocusToNextSegment(focusedElement);
            }
            // Writes the same dotted text as Address to the console, and getSubnetNumber receives
            // it on every change, even while _suppressAddressUpdate is set.
            Console.WriteLine(FirstSegment.Text.ToString() + "." + SecondSegment.Text.ToString() + "." + ThirdSegment.Text.ToString() + "." + LastSegment.Text.ToString());
            getSubnetNumber = FirstSegment.Text.ToString() + "." + SecondSegment.Text.ToString() + "." + ThirdSegment.Text.ToString() + "." + LastSegment.Text.ToString();

        }

        private bool ShouldCancelBackwardKeyPress()
        {
            TextBox focusedElement = FocusManager.GetFocusedElement(this) as TextBox;

            // Left is cancelled only at the very start of a box, where HandleBackwardKeyPress
            // takes over.
            return focusedElement != null && focusedElement.CaretIndex == 0;
        }

        private void HandleBackspaceKeyPress()
        {
            TextBox focusedElement = FocusManager.GetFocusedElement(this) as TextBox;

            // A selection at caret 0 is left for Backspace to delete rather than moving focus
            // away.
            if (focusedElement != null && focusedElement.CaretIndex == 0 && focusedElement.SelectedText.Length == 0)
            {
                MoveFocusToPreviousSegment(focusedElement);
            }
        }

        private void HandleBackwardKeyPress()
        {
            TextBox focusedElement = FocusManager.GetFocusedElement(this) as TextBox;

            if (focusedElement != null && focusedElement.CaretIndex == 0)
            {
                MoveFocusToPreviousSegment(focusedElement);
            }
        }

        private bool ShouldCancelForwardKeyPress()
        {
            TextBox focusedElement = FocusManager.GetFocusedElement(this) as TextBox;

            // Compares with the fixed index 3, not with the text length.
            return focusedElement != null && focusedElement.CaretIndex == 3;
        }

        private void HandleForwardKeyPress()
        {
            TextBox focusedElement = FocusManager.GetFocusedElement(this) as TextBox;

            if (focusedElement != null && focusedElement.CaretIndex == focusedElement.Text.Length)
            {
                MoveFocusToNextSegment(focusedElement);
            }

        }

        private void HandlePeriodKeyPress()
        {
            TextBox focusedElement = FocusManager.GetFocusedElement(this) as TextBox;

            // An empty box does not advance on a period, so a part cannot be skipped this way.
            if (focusedElement != null && focusedElement.Text.Length > 0 && focusedElement.CaretIndex == focusedElement.Text.Length)
            {
                MoveFocusToNextSegment(focusedElement);
            }
        }

        private void MoveFocusToPreviousSegment(TextBox currentTextBox)
        {
            // The first box has no predecessor, so nothing happens there.
            if (currentTextBox != FirstSegment)
            {
                // The index is found before focus moves; the box one position earlier in _segments
                // then has its caret put at the end of its text, so editing continues after its
                // last digit.
                int index = _segments.FindIndex(box => box == currentTextBox) - 1;
                // Clearing the selection keeps the box that loses focus from still showing a
                // highlighted range.
                currentTextBox.SelectionLength = 0;
                currentTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                _segments[index].CaretIndex = _segments[index].Text.Length;
            }
        }

        private void MoveFocusToNextSegment(TextBox currentTextBox)
        {
            // From the last box focus stays put, so Right, a period or a full box does not leave
            // the control.
            if (currentTextBox != LastSegment)
            {
                currentTextBox.SelectionLength = 0;
                // The target is whatever keyboard navigation treats as next, which depends on the
                // tab order of the boxes.
                currentTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        private void DataObject_OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes that carry no Unicode text, even after format conversion, are cancelled.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
            {
                e.CancelCommand();
                return;
            }
            var clipboardText = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;

            if (!(int.TryParse(clipboardText, out int integer)))
            {
                e.CancelCommand();
                return;
            }
        }

        public void FirstSegment_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {

        }
    } 
}
