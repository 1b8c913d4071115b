/*
 * Shows the app's custom message box window as a modal dialog on the WPF dispatcher and returns
 * the button the user chose. Both public MessageBox overloads forward to MessageBoxInternal and
 * catch any exception, showing a stock WPF error box and returning MessageBoxResult.None.
 * MessageBoxInternal maps a WPF MessageBoxButton value onto the window's separate
 * button-visibility flags and picks the default button.
 */
using ZalroRia.Controls;
using System;
using static ZalroRia.Controls.CustomMessageBoxWindow;
using System.Windows; // Required for Application.Current.Dispatcher // Required for MessageBoxResult

namespace ZalroRia.Utils
{
    public static class UIManager
    {
        /// <summary>
        /// Shorter overload that passes MessageBoxIcon.Collapsed with no default-button or topmost
        /// options.
        /// </summary>
        public static MessageBoxResult MessageBox(string message, string caption, MessageBoxButton buttons)
        {
            try
            {
                return MessageBoxInternal(message, caption, buttons, MessageBoxIcon.Collapsed);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return MessageBoxResult.None; // Return a default or error result
            }
        }
        public static MessageBoxResult MessageBox(string message, string caption = "", MessageBoxButton buttons = MessageBoxButton.OK,
                                            MessageBoxIcon icon = MessageBoxIcon.Collapsed, bool isYesButtonDefault = false, bool isOkButtonDefault = false, bool isTopmost = false)
        {
            try
            {
                return MessageBoxInternal(message, caption, buttons, icon, isYesButtonDefault, isOkButtonDefault, isTopmost);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return MessageBoxResult.None; // Return a default or error result
            }
        }

        private static MessageBoxResult MessageBoxInternal(string message, string caption, MessageBoxButton buttons, 
                                                    MessageBoxIcon iconType, bool isYesButtonDefault = false, bool isOkButtonDefault =false,
                                                    bool isTopmost = false)
        {
            var result = MessageBoxResult.None;

            // Invoke is synchronous and the dialog is modal, so the caller blocks until the window
            // closes; result is filled inside the lambda before Invoke returns. A missing
            // Application.Current throws here and is caught by the public overloads.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // YesNoCancel lacks the 4 bit of YesNo, so it is matched by value to show Yes and No.
                bool showYesNo = buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel;
                // Traced by value: OK (0) shows only the OK button; OKCancel (1) sets both
                // ShowOkButton and ShowOKCancelButton; YesNo and YesNoCancel clear both.
                var messageBox = new Controls.CustomMessageBoxWindow(caption, iconType)
                {
                    Message = message,
                    Topmost = isTopmost,
                    ShowYesButton = showYesNo,
                    ShowNoButton = showYesNo,
                    ShowOkButton = (buttons & MessageBoxButton.OK) == MessageBoxButton.OK && !showYesNo,
                    ShowOKCancelButton = (buttons & MessageBoxButton.OKCancel) == MessageBoxButton.OKCancel && !showYesNo
                };

                // Default button assignment
                if (showYesNo)
                {
                    // Exactly one of Yes and No is the default, so with the default false Enter
                    // picks No.
                    messageBox.YesButton.IsDefault = isYesButtonDefault;
                    messageBox.NoButton.IsDefault = !isYesButtonDefault;

                }
                else if ((buttons & MessageBoxButton.OKCancel) == MessageBoxButton.OKCancel)
                {
                    // Likewise Cancel is the default unless isOkButtonDefault is set.
                    messageBox.OkButton.IsDefault = isOkButtonDefault;
                    messageBox.CancelButton.IsDefault = !isOkButtonDefault;
                }
                else if ((buttons & MessageBoxButton.OK) == MessageBoxButton.OK)
                {
                    messageBox.OkButton.IsDefault = true;
                };

                messageBox.ShowDialog();  // Show as a modal dialog
                // Read after ShowDialog returns, that is, once the window has closed.
                result = messageBox.Result;        // Capture the result
            });

            return result;
        }

        /// <summary>
        /// Uses the stock WPF MessageBox rather than the custom window, so a failure in the custom
        /// dialog path is still reported.
        /// </summary>
        private static void HandleException(Exception ex)
        {
            System.Windows.MessageBox.Show($"An error occurred: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
