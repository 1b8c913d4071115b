/*
 * Provides a four-box dotted address entry control whose boxes are kept in _segments and edited
 * one octet at a time. Key presses are filtered in UIElement_OnPreviewKeyDown, which lets through
 * only digits, arrows, backspace, period, Tab, Delete and the Ctrl copy, cut, paste and select-all
 * shortcuts, and moves focus between boxes at their edges. Every text change rebuilds the dotted
 * Address, range-checks each box, shows a modal ErrorPopUpIP and overwrites an out-of-range box
 * with a limit value. Results are also published through static members, so all instances share
 * them, and application settings are saved after each change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace ZalroRia
{
    public partial class IPTextboxDNS : UserControl
    {
        /// <summary>
        /// Holds the last rejected number, written just before the error popup opens, whichever box
        /// it came from.
        /// </summary>
        public static int getNumber { get; set; }
        public static int getNumber255 { get; set; }
        /// <summary>
        /// Set to true when the first box is rejected, while getNumberBool255 is set for the other
        /// three boxes; nothing in this class sets either back to false.
        /// </summary>
        public static bool getNumberBool = false;
        public static bool getNumberBool255 = false;
        /// <summary>
        /// Holds the dotted Address after each text change that is not suppressed.
        /// </summary>
        public static string dnsContent { get; set; }
        /// <summary>
        /// Rebuilt from the four boxes on every text change, including those made while
        /// AddressChanged is writing, unlike dnsContent.
        /// </summary>
        public static string getDnsNumber { get; set; }
        public static string getDnsNumber1 { get; set; }
        public static string getDnsNumber2 { get; set; }

        /// <summary>
        /// Points at the first box of the most recently constructed instance.
        /// </summary>
        public static TextBox getDnsTextbox { get; set; }

        /// <summary>
        /// Boxes in left-to-right order; MoveFocusToPreviousSegment indexes into this list, so the
        /// order must match the focus order of the boxes.
        /// </summary>
        private readonly List<TextBox> _segments = new List<TextBox>();

        public IPTextboxDNS()
        {
            InitializeComponent();
            _segments.Add(FirstSegment);
            _segments.Add(SecondSegment);
            _segments.Add(ThirdSegment);
            _segments.Add(LastSegment);
            getDnsTextbox = FirstSegment;
            // Both the first and second boxes start from the DNS1 setting; the third and last
            // boxes are not set here.
            FirstSegment.Text = ZalroRia.Properties.Settings.Default.DNS1;
            SecondSegment.Text = ZalroRia.Properties.Settings.Default.DNS1;

        }
        /// <summary>
        /// True while AddressChanged writes into the boxes, so TextBoxBase_OnTextChanged does not
        /// write Address back from half-updated boxes; the range checks still run.
        /// </summary>
        private bool _suppressAddressUpdate;

        /// <summary>
        /// Spreads a new Address value over the boxes by splitting on dots, so "10.0.1" gives "10",
        /// "0", "1" and an empty last box. A null value or a sender that is not this control leaves
        /// the boxes untouched.
        /// </summary>
        private static void AddressChanged(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            var ipTextboxDNS = dependencyObject as IPTextboxDNS;

            var address = e.NewValue as string;

            if (address != null && ipTextboxDNS != null)
            {
                // Each Text assignment below raises TextChanged, which must not rebuild Address
                // while the boxes are only partly updated.
                ipTextboxDNS._suppressAddressUpdate = true;
                // Parts beyond the fourth are ignored. With fewer parts, the remaining segments
                // are cleared.
                var segmentValues = address.Split('.');
                for (int index = 0; index < ipTextboxDNS._segments.Count; index++)
                {
                    ipTextboxDNS._segments[index].Text = index < segmentValues.Length ? segmentValues[index] : string.Empty;
                }
                ipTextboxDNS._suppressAddressUpdate = false;
            }
        }

        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }

        /// <summary>
        /// Registered as two-way by default, so a binding on Address receives the typed text
        /// without asking for TwoWay mode.
        /// </summary>
        public static readonly DependencyProperty AddressProperty =
            DependencyProperty.Register("Address", typeof(string), typeof(IPTextboxDNS), new FrameworkPropertyMetadata(null, AddressChanged)
            { BindsTwoWayByDefault = true });

        /// <summary>
        /// Runs before the box handles the key, so setting e.Handled drops the keystroke. For
        /// digits and arrows the cancel decision is made first and focus may then move; the period
        /// is always dropped.
        /// </summary>
        private void UIElement_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (DigitKeys.Contains(e.Key))
            {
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
                // Backspace is never cancelled here; at caret 0 focus just moves back.
                HandleBackspaceKeyPress();
            }
            else if (e.Key == Key.OemPeriod)
            {
                e.Handled = true;
                HandlePeriodKeyPress();
            }
            else
            {
                // Any key not listed above, including numeric keypad digits, is blocked unless it
                // is a permitted shortcut, Tab or Delete.
                e.Handled = !AreOtherAllowedKeysPressed(e);
            }
        }

        private bool AreOtherAllowedKeysPressed(KeyEventArgs e)
        {
            // The bit test accepts Ctrl together with other modifiers, so Ctrl+Shift+C also
            // passes.
            bool ctrlC = e.Key == Key.C && ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0);
            bool ctrlV = e.Key == Key.V && ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0);
            bool ctrlA = e.Key == Key.A && ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0);
            bool ctrlX = e.Key == Key.X && ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0);

            return ctrlC || ctrlV || ctrlA || ctrlX || OtherAllowedKeys.Contains(e.Key);
        }

        /// <summary>
        /// Moves on only when the box is full at three characters with the caret at its end and
        /// nothing selected. ShouldCancelDigitKeyPress drops that same digit, so a fourth digit is
        /// not carried into the next box; in the last box focus cannot move, so the digit is simply
        /// lost.
        /// </summary>
        private void HandleDigitPress()
        {
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            if (currentTextBox != null && (currentTextBox.Text.Length == 3 && currentTextBox.CaretIndex == 3 && currentTextBox.SelectedText.Length == 0))
            {
                MoveFocusToNextSegment(currentTextBox);
            }
        }

        private bool ShouldCancelDigitKeyPress()
        {
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            return currentTextBox != null && (currentTextBox.Text.Length == 3 && currentTextBox.CaretIndex == 3 && currentTextBox.SelectedText.Length == 0);
        }
        static readonly Regex regex = new Regex("/b");
        /// <summary>
        /// Runs for every box. It rebuilds Address unless AddressChanged is writing, then checks
        /// each box whose text parses as an integer, so empty boxes skip their check. A rejected
        /// box shows the popup modally and is then overwritten, which raises TextChanged again and
        /// re-enters this method with the corrected value.
        /// </summary>
        public void TextBoxBase_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_suppressAddressUpdate)
            {

                // Empty boxes still contribute their dots: with only 192 and 168 typed, Address is
                // "192.168..".
                Address = String.Format("{0}.{1}.{2}.{3}", FirstSegment.Text, SecondSegment.Text, ThirdSegment.Text, LastSegment.Text);
                dnsContent = Address;
            }
            int value;

            if (int.TryParse(FirstSegment.Text, out value))
            {
                // The pattern is not anchored and matches a whole number from 0 to 223 between
                // word boundaries; value < 1 then rules out 0. For "224" no match is found, the
                // popup shows 224 and the box becomes "223"; for "0" the box becomes "223" and
                // then "1".
                if (!Regex.IsMatch(FirstSegment.Text, @"\b(1?[0-9]{1,2}|2[01][0-9]|22[0-3])\b") || value < 1)
                {
                    Window a = new Window()
                    {
                        Width = 420,
                        Height = 180,
                        Margin = new System.Windows.Thickness(10),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.None,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        ShowInTaskbar = false,

                        Content = new ErrorPopUpIP()
                    };
                    // The static values are set before ShowDialog, which blocks until the popup
                    // closes.
                    getNumber = value;
                    ErrorPopUpIP.errorBindingText = value.ToString();
                    getNumberBool = true;
                    a.ShowDialog();
                    // Selecting the replacement lets the next digit typed overwrite it.
                    FirstSegment.Text = "223";
                    FirstSegment.SelectionStart = 0;
                    FirstSegment.SelectionLength = FirstSegment.Text.Length;
                    if (value < 1)
                    {
                        FirstSegment.Text = "1";
                        FirstSegment.SelectionStart = 0;
                        FirstSegment.SelectionLength = FirstSegment.Text.Length;
                    }
                }
                Console.WriteLine("Hello World!-1");
            }
            int valueTwo;
            if (int.TryParse(SecondSegment.Text, out valueTwo))
            {
                // Anchored check for 0 to 255 with up to three digits and leading zeros allowed,
                // so "007" passes and "256" is replaced by "255".
                if (!Regex.IsMatch(SecondSegment.Text, "^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$"))
                {
                    Window a = new Window()
                    {
                        Width = 420,
                        Height = 180,
                        Margin = new System.Windows.Thickness(10),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.None,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        ShowInTaskbar = false,

                        Content = new ErrorPopUpIP()
                    };
                    getNumber = valueTwo;
                    ErrorPopUpIP.errorBindingText = valueTwo.ToString();
                    getNumberBool255 = true;
                    a.ShowDialog();
                    SecondSegment.Text = "255";
                    SecondSegment.SelectionStart = 0;
                    SecondSegment.SelectionLength = SecondSegment.Text.Length;
                }
            }

            int valueThree;
            if (int.TryParse(ThirdSegment.Text, out valueThree))
            {
                if (!Regex.IsMatch(ThirdSegment.Text, "^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$"))
                {
                    Window a = new Window()
                    {
                        Width = 420,
                        Height = 180,
                        Margin = new System.Windows.Thickness(10),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.None,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        ShowInTaskbar = false,

                        Content = new ErrorPopUpIP()
                    };
                    getNumber = valueThree;
                    ErrorPopUpIP.errorBindingText = valueThree.ToString();
                    getNumberBool255 = true;
                    a.ShowDialog();
                    ThirdSegment.Text = "255";
                    ThirdSegment.SelectionStart = 0;
                    ThirdSegment.SelectionLength = ThirdSegment.Text.Length;

                }
            }

            int valueFour;
            if (int.TryParse(LastSegment.Text, out valueFour))
            {
                if (!Regex.IsMatch(LastSegment.Text, "^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$"))
                {
                    Window a = new Window()
                    {
                        Width = 420,
                        Height = 180,
                        Margin = new System.Windows.Thickness(10),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.None,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        ShowInTaskbar = false,

                        Content = new ErrorPopUpIP()
                    };
                    getNumber = valueFour;
                    ErrorPopUpIP.errorBindingText = valueFour.ToString();
                    getNumberBool255 = true;
                    a.ShowDialog();
                    LastSegment.Text = "255";
                    LastSegment.SelectionStart = 0;
                    LastSegment.SelectionLength = LastSegment.Text.Length;
                }
            }

            // Auto-advances once the third character is in and the caret is at its end.
            // HandleDigitPress instead waits for a fourth key, and selection is not checked here.
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            if (currentTextBox != null && (currentTextBox.Text.Length == 3 && currentTextBox.CaretIndex == 3))
            {
                MoveFocusToNextSegment(currentTextBox);
            }

            Console.WriteLine(FirstSegment.Text.ToString() + "." + SecondSegment.Text.ToString() + "." + ThirdSegment.Text.ToString() + "." + LastSegment.Text.ToString());
            // Built on every change, even while _suppressAddressUpdate is set.
            getDnsNumber = FirstSegment.Text.ToString() + "." + SecondSegment.Text.ToString() + "." + ThirdSegment.Text.ToString() + "." + LastSegment.Text.ToString(); 
            // Persists application settings on every text change; this method assigns no setting
            // value itself.
            ZalroRia.Properties.Settings.Default.Save();

        }

        /// <summary>
        /// Cancels Left only at the start of a box, where HandleBackwardKeyPress then moves focus
        /// back.
        /// </summary>
        private bool ShouldCancelBackwardKeyPress()
        {
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            return currentTextBox != null && (currentTextBox.CaretIndex == 0);
        }

        private void HandleBackspaceKeyPress()
        {
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            if (currentTextBox != null && (currentTextBox.CaretIndex == 0 && currentTextBox.SelectedText.Length == 0))
            {
                MoveFocusToPreviousSegment(currentTextBox);
            }
        }

        private void HandleBackwardKeyPress()
        {
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            if (currentTextBox != null && (currentTextBox.CaretIndex == 0))
            {
                MoveFocusToPreviousSegment(currentTextBox);
            }
        }

        /// <summary>
        /// Cancels Right only when the caret sits at index 3, while HandleForwardKeyPress moves on
        /// whenever the caret is at the end of the text. For "12" with the caret at 2, focus moves
        /// but the key is not cancelled.
        /// </summary>
        private bool ShouldCancelForwardKeyPress()
        {
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            return currentTextBox != null && (currentTextBox.CaretIndex == 3);
        }

        private void HandleForwardKeyPress()
        {
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            if (currentTextBox != null && (currentTextBox.CaretIndex == currentTextBox.Text.Length))
            {
                MoveFocusToNextSegment(currentTextBox);
            }
        }

        /// <summary>
        /// Moves on only from a non-empty box with the caret at its end. The caller always drops
        /// the period itself, so typing "." in an empty box does nothing.
        /// </summary>
        private void HandlePeriodKeyPress()
        {
            var currentTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            if (currentTextBox != null && (currentTextBox.Text.Length > 0 && currentTextBox.CaretIndex == currentTextBox.Text.Length))
            {
                MoveFocusToNextSegment(currentTextBox);
            }
        }

        /// <summary>
        /// FirstSegment has no previous box. The target is found by list index rather than from the
        /// focus change, so the caret lands at its end only if the Previous traversal reaches that
        /// same box.
        /// </summary>
        private void MoveFocusToPreviousSegment(TextBox currentTextBox)
        {
            if (currentTextBox != FirstSegment)
            {
                int previousTextBoxIndex = _segments.FindIndex(box => box == currentTextBox) - 1;

                currentTextBox.SelectionLength = 0;

                currentTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                _segments[previousTextBoxIndex].CaretIndex = _segments[previousTextBoxIndex].Text.Length;
            }
        }

        /// <summary>
        /// Relies on Next traversal landing on the following box; from LastSegment nothing happens.
        /// </summary>
        private void MoveFocusToNextSegment(TextBox currentTextBox)
        {
            if (currentTextBox != LastSegment)
            {
                currentTextBox.SelectionLength = 0;

                currentTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        private void DataObject_OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
            {
                e.CancelCommand();

                return;
            }

            int value;
            string textFromClipboard = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;

            bool isEntirelyNumeric = int.TryParse(textFromClipboard, out value);

            if (!isEntirelyNumeric)
            {
                e.CancelCommand();
            }
        }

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

        /// <summary>
        /// Tab and Delete are the only other keys let through without Ctrl.
        /// </summary>
        private static readonly List<Key> OtherAllowedKeys = new List<Key>
        {
            Key.Tab, Key.Delete
        };

        public void FirstSegment_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {

        }



        /// <summary>
        /// Copies the DNS1 setting into getDnsNumber1 when the control loads.
        /// </summary>
        private void IPControler_Loaded(object sender, RoutedEventArgs e)
        {
            getDnsNumber1 = ZalroRia.Properties.Settings.Default.DNS1;
            Console.WriteLine("wwwwweeeeeeeeeeewwwwweeeeeee");
        }
    }
}
