/*
 * Implements a four-box IPv4 address entry control whose dotted value is exposed through the
 * two-way Address dependency property. The constructor lists the boxes in _segments from first to
 * last. AddressChanged splits a new Address into the boxes while _suppressAddressUpdate is set.
 * TextBoxBase_OnTextChanged joins the boxes back into Address and checks each box's range; on a
 * bad value it opens a modal ErrorPopUpIP window and overwrites that box.
 * UIElement_OnPreviewKeyDown filters keystrokes and moves focus between boxes,
 * DataObject_OnPasting accepts only integer text, and static members shared by every instance
 * carry the latest address and the rejected number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Windows.Controls.Primitives;
using System.Text.RegularExpressions;
namespace ZalroRia
{
    public partial class IPTextbox2 : UserControl
    {
        /// <summary>
        /// True only while AddressChanged writes the boxes, so TextBoxBase_OnTextChanged does not
        /// rebuild Address from a half-updated set of boxes and overwrite the value being applied.
        /// </summary>
        private bool _suppressAddressUpdate;
        public static int getNumber { get; set; }
        public static int getNumber255 { get; set; }

        public static string ipContent { get; set; }
        public static string getIpNumber { get; set; }
        /// <summary>
        /// getNumberBool is set to true when the first box is rejected; getNumberBool255 is set
        /// when the second, third or last box is rejected.
        /// </summary>
        public static bool getNumberBool = false;
        public static bool getNumberBool255 = false;
        public IPTextbox2()
        {
            InitializeComponent();

            _segments.Add(FirstSegment);
            _segments.Add(SecondSegment);
            _segments.Add(ThirdSegment);
            _segments.Add(LastSegment);
        }

        /// <summary>
        /// BindsTwoWayByDefault makes bindings to Address two-way without Mode=TwoWay, so edits in
        /// the boxes flow back to the bound source.
        /// </summary>
        public static readonly DependencyProperty AddressProperty =
        DependencyProperty.Register("Address", typeof(string), typeof(IPTextbox2),
                                    new FrameworkPropertyMetadata(null, AddressChanged) { BindsTwoWayByDefault = true });

        /// <summary>
        /// Order matters, because MoveFocusToPreviousSegment uses the index in this list to find
        /// the box before the current one.
        /// </summary>
        private readonly List<TextBox> _segments = new List<TextBox>();

        /// <summary>
        /// Only the main-row digit keys are listed. Numeric keypad keys fall through to the final
        /// branch of UIElement_OnPreviewKeyDown, where they are cancelled.
        /// </summary>
        private static readonly List<Key> DigitKeys = new List<Key>
                                                          {
                                                              Key.D0, Key.D1, Key.D2, Key.D3, Key.D4, Key.D5, Key.D6, Key.D7, Key.D8, Key.D9,
                                                          };

        private static readonly List<Key> MoveForwardKeys = new List<Key>
                                                                {
                                                                    Key.Right,
                                                                };

        private static readonly List<Key> MoveBackwardKeys = new List<Key>
                                                                 {
                                                                     Key.Left,
                                                                 };

        /// <summary>
        /// These keys pass unchanged besides digits, arrows, Backspace, period and the Ctrl
        /// shortcuts.
        /// </summary>
        private static readonly List<Key> OtherAllowedKeys = new List<Key>
                                                                 {
                                                                     Key.Tab, Key.Delete
                                                                 };
        private static readonly Regex regex = new Regex(@"/b");

        /// <summary>
        /// Each part from the dot split goes to the segment at the same position. Parts beyond
        /// the fourth are ignored. With fewer parts, the remaining segments are cleared.
        /// </summary>
        private static void AddressChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var source = dependencyObject as IPTextbox2;
            string address = e.NewValue as string;
            // A null Address, or a sender that is not an IPTextbox2, leaves the boxes as they are,
            // so setting Address to null does not clear them.
            if (address != null && source != null)
            {
                source._suppressAddressUpdate = true;

                var parts = address.Split('.');
                for (int count = 0; count < source._segments.Count; count++)
                {
                    // Example: "10.0.5" puts 10, 0 and 5 into the first three boxes and clears the
                    // last one.
                    source._segments[count].Text = count < parts.Length ? parts[count] : string.Empty;
                }

                source._suppressAddressUpdate = false;
            }
        }

        public string Address
        {
            get
            {
                return (string)GetValue(AddressProperty);
            }

            set
            {
                SetValue(AddressProperty, value);
            }
        }

        private void UIElement_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // When the box already holds three characters, the caret is at the end and nothing is
            // selected, the digit is cancelled and focus moves on. Example: with "192" and the
            // caret at 3, pressing 1 moves focus to SecondSegment, and the 1 is not typed there.
            if (DigitKeys.Contains(e.Key))
            {
                e.Handled = this.ShouldCancelDigitKeyPress();
                this.HandleDigitPress();
            }
            else if (MoveBackwardKeys.Contains(e.Key))
            {
                // Left is cancelled only at caret 0, where focus jumps to the end of the previous
                // box; elsewhere the caret moves normally.
                e.Handled = this.ShouldCancelBackwardKeyPress();
                this.HandleBackwardKeyPress();
            }
            else if (MoveForwardKeys.Contains(e.Key))
            {
                // Right is cancelled only at caret 3, but HandleForwardKeyPress moves on whenever
                // the caret is at the text end. Example: in "12" with the caret at 2 focus moves
                // and the key is not cancelled, while in "192" with the caret at 3 it is
                // cancelled.
                e.Handled = this.ShouldCancelForwardKeyPress();
                this.HandleForwardKeyPress();
            }
            else if (e.Key == Key.Back)
            {
                // Backspace is never cancelled; at caret 0 with no selection, focus also moves to
                // the previous box.
                this.HandleBackspaceKeyPress();
            }
            else if (e.Key == Key.OemPeriod)
            {
                // The period is always cancelled, so it never appears inside a box. It advances
                // focus only from a non-empty box with the caret at the end.
                e.Handled = true;
                this.HandlePeriodKeyPress();
            }
            else
            {
                // Anything else is cancelled unless it is Tab, Delete or one of the Ctrl
                // shortcuts, so letters, space, Home and End do nothing.
                e.Handled = !AreOtherAllowedKeysPressed(e);
            }
        }

        private bool AreOtherAllowedKeysPressed(KeyEventArgs e)
        {
            // The bitwise test means Ctrl held together with other modifiers also counts, for
            // example Ctrl+Shift+V.
            if ((e.Key == Key.C && (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)
             || (e.Key == Key.V && (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)
             || (e.Key == Key.A && (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)
             || (e.Key == Key.X && (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0))
            {
                return true;
            }

            return OtherAllowedKeys.Contains(e.Key);
        }

        private void HandleDigitPress()
        {
            TextBox focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            // This is the same test as ShouldCancelDigitKeyPress. Both read the box before the key
            // is applied, so the caret is at 3 only when the box already holds three characters.
            if (
                focusedTextBox != null
                && focusedTextBox.Text.Length == 3
                && focusedTextBox.CaretIndex == 3
                && focusedTextBox.SelectedText.Length == 0
                )
            {
                this.MoveFocusToNextSegment(focusedTextBox);
            }
        }

        private bool ShouldCancelDigitKeyPress()
        {
            TextBox focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            return focusedTextBox != null
                && focusedTextBox.Text.Length == 3
                && focusedTextBox.CaretIndex == 3
                && focusedTextBox.SelectedText.Length == 0;
        }

        /// <summary>
        /// ipContent takes the Address rebuilt from this edit. Empty segments still produce their
        /// dots, for example "192..1.".
        /// </summary>
        public void TextBoxBase_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // While _suppressAddressUpdate is set, Address and ipContent stay as they are, but the
            // range checks below still run.
            if (_suppressAddressUpdate == false)
            {
                Address =
                    $"{FirstSegment.Text}.{SecondSegment.Text}.{ThirdSegment.Text}.{LastSegment.Text}";              
                ipContent = Address;
            }
            // TryParse fails on empty text, so an empty box skips its check.
            if (int.TryParse(FirstSegment.Text, out var firstSegmentNumber) == true)
            {
                // The pattern accepts values up to 223 written with at most three digits, and the
                // < 1 test then rejects 0. Example: "224" opens the popup and becomes "223", while
                // "0" becomes "223" and then "1".
                if (!Regex.IsMatch(FirstSegment.Text, @"^(1?[0-9]{1,2}|2[01][0-9]|22[0-3])$") || firstSegmentNumber < 1)
                {
                    Window popup = new Window();
                    popup.Width = 420;
                    popup.Height = 180;
                    popup.Margin = new Thickness(10);
                    popup.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    popup.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    popup.ResizeMode = ResizeMode.NoResize;
                    popup.WindowStyle = WindowStyle.None;
                    popup.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    popup.AllowsTransparency = true;
                    popup.Background = Brushes.Transparent;
                    popup.ShowInTaskbar = false;
                    popup.Content = new ErrorPopUpIP();
                    // The rejected value is published in static fields before ShowDialog, which
                    // blocks until the popup closes; the replacement text is written only after
                    // that.
                    getNumber = firstSegmentNumber;
                    ErrorPopUpIP.errorBindingText = firstSegmentNumber.ToString();
                    getNumberBool = true;
                    popup.ShowDialog();

                    // Writing Text raises TextChanged again when this handler is attached to the
                    // box. 223 and 1 both pass the check, so no second popup opens. Selecting the
                    // whole replacement lets the next digit overwrite it.
                    FirstSegment.Text = "223";
                    FirstSegment.SelectionStart = 0;
                    FirstSegment.SelectionLength = FirstSegment.Text.Length;
                    if(firstSegmentNumber < 1)
                    {
                        FirstSegment.Text = "1";
                        FirstSegment.SelectionStart = 0;
                        FirstSegment.SelectionLength = FirstSegment.Text.Length;
                    }
                }
                Console.WriteLine("Hello World!-1");
            }
            if (int.TryParse(SecondSegment.Text, out var secondSegmentNumber) == true)
            {
                // The pattern accepts 0 to 255 with optional leading zeros, for example "7", "007"
                // or "250". "256" opens the popup and becomes "255".
                if (!Regex.IsMatch(SecondSegment.Text, "^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$"))
                {
                    Window popup = new Window();
                    popup.Width = 420;
                    popup.Height = 180;
                    popup.Margin = new Thickness(10);
                    popup.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    popup.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    popup.ResizeMode = ResizeMode.NoResize;
                    popup.WindowStyle = WindowStyle.None;
                    popup.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    popup.AllowsTransparency = true;
                    popup.Background = Brushes.Transparent;
                    popup.ShowInTaskbar = false;
                    popup.Content = new ErrorPopUpIP();
                    getNumber = secondSegmentNumber;
                    ErrorPopUpIP.errorBindingText = secondSegmentNumber.ToString();
                    getNumberBool255 = true;
                    popup.ShowDialog();
                                  
                    SecondSegment.Text = "255";
                    SecondSegment.SelectionStart = 0;
                    SecondSegment.SelectionLength = SecondSegment.Text.Length;
                }
            }
            if (int.TryParse(ThirdSegment.Text, out var thirdSegmentNumber) == true)
            {
                if (!Regex.IsMatch(ThirdSegment.Text, "^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$"))
                {
                    Window popup = new Window();
                    popup.Width = 420;
                    popup.Height = 180;
                    popup.Margin = new Thickness(10);
                    popup.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    popup.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    popup.ResizeMode = ResizeMode.NoResize;
                    popup.WindowStyle = WindowStyle.None;
                    popup.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    popup.AllowsTransparency = true;
                    popup.Background = Brushes.Transparent;
                    popup.ShowInTaskbar = false;
                    popup.Content = new ErrorPopUpIP();
                    getNumber = thirdSegmentNumber;
                    ErrorPopUpIP.errorBindingText = thirdSegmentNumber.ToString();
                    getNumberBool255 = true;
                    popup.ShowDialog();
                    ThirdSegment.Text = "255";
                    ThirdSegment.SelectionStart = 0;
                    ThirdSegment.SelectionLength = ThirdSegment.Text.Length;
                }
            }
            if (int.TryParse(LastSegment.Text, out var lastSegmentNumber) == true)
            {
                if (!Regex.IsMatch(LastSegment.Text, "^([01]?[0-9]?[0-9]|2[0-4][0-9]|25[0-5])$"))
                {
                    Window popup = new Window();
                    popup.Width = 420;
                    popup.Height = 180;
                    popup.Margin = new Thickness(10);
                    popup.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    popup.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    popup.ResizeMode = ResizeMode.NoResize;
                    popup.WindowStyle = WindowStyle.None;
                    popup.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    popup.AllowsTransparency = true;
                    popup.Background = Brushes.Transparent;
                    popup.ShowInTaskbar = false;
                    popup.Content = new ErrorPopUpIP();
                    getNumber = lastSegmentNumber;
                    ErrorPopUpIP.errorBindingText = lastSegmentNumber.ToString();
                    getNumberBool255 = true;
                    // This also clears the same-named flag on IPTextboxSubnet before the dialog
                    // opens.
                    IPTextboxSubnet.getNumberBool255 = false;
                    popup.ShowDialog();
                    LastSegment.Text = "255";
                    LastSegment.SelectionStart = 0;
                    LastSegment.SelectionLength = LastSegment.Text.Length;
                }
            }
            // Focus advances after any text change, which also covers a pasted three-digit value;
            // unlike HandleDigitPress, this does not check for a selection.
            TextBox focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;

           
            if (
                    focusedTextBox != null
                && focusedTextBox.Text.Length == 3
                && focusedTextBox.CaretIndex == 3)
            {
                this.MoveFocusToNextSegment(focusedTextBox);
            }
            Console.WriteLine(FirstSegment.Text.ToString() +"." + SecondSegment.Text.ToString() + "." + ThirdSegment.Text.ToString() + "." + LastSegment.Text.ToString());
            // This is built after the replacements above, and it is updated even while
            // _suppressAddressUpdate is set, unlike Address and ipContent.
            getIpNumber = FirstSegment.Text.ToString() + "." + SecondSegment.Text.ToString() + "." + ThirdSegment.Text.ToString() + "." + LastSegment.Text.ToString();
        }

        private bool ShouldCancelBackwardKeyPress()
        {
            TextBox focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            return focusedTextBox != null
                && focusedTextBox.CaretIndex == 0;
        }

        private void HandleBackspaceKeyPress()
        {
            TextBox focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            if (
                focusedTextBox != null
                && focusedTextBox.CaretIndex == 0
                && focusedTextBox.SelectedText.Length == 0
                )
            {
                this.MoveFocusToPreviousSegment(focusedTextBox);
            }
        }

        private void HandleBackwardKeyPress()
        {
            TextBox focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            if (
                focusedTextBox != null
                && focusedTextBox.CaretIndex == 0)
            {
                this.MoveFocusToPreviousSegment(focusedTextBox);
            }
        }

        private bool ShouldCancelForwardKeyPress()
        {
            TextBox focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            return focusedTextBox != null
                && focusedTextBox.CaretIndex == 3;
        }

        private void HandleForwardKeyPress()
        {
            TextBox focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            if (
                focusedTextBox != null
                && focusedTextBox.CaretIndex == focusedTextBox.Text.Length
                )
            {
                this.MoveFocusToNextSegment(focusedTextBox);
            }
        }

        private void HandlePeriodKeyPress()
        {
            TextBox focusedTextBox = FocusManager.GetFocusedElement(this) as TextBox;

            if (
                focusedTextBox != null
                && focusedTextBox.Text.Length > 0
                && focusedTextBox.CaretIndex == focusedTextBox.Text.Length
                )
            {
                this.MoveFocusToNextSegment(focusedTextBox);
            }
        }

        private void MoveFocusToPreviousSegment(TextBox currentTextBox)
        {
            if (currentTextBox != FirstSegment)
            {
                // The index is taken before focus moves. MoveFocus with Previous follows tab
                // order, so the caret placement below relies on that order matching _segments.
                var segmentIndex = this._segments.FindIndex(box => box == currentTextBox) - 1;
                currentTextBox.SelectionLength = 0;

                currentTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                this._segments[segmentIndex].CaretIndex = this._segments[segmentIndex].Text.Length;
            }
        }

        private void MoveFocusToNextSegment(TextBox currentTextBox)
        {
            // The last box is excluded, so these calls do not push focus out of the control from
            // LastSegment.
            if (currentTextBox != LastSegment)
            {
                currentTextBox.SelectionLength = 0;
                currentTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        private void DataObject_OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text clipboard data is refused outright.
            var isText = e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true);
            if (!isText)
            {
                e.CancelCommand();
                return;
            }

            var text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
            if (!int.TryParse(text, out var result))
            {
                e.CancelCommand();
            }
        }

        public void FirstSegment_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {           
        }
    }
}
