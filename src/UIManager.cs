/*
 * Shows modal message boxes through CustomMessageBoxWindow, marshalled onto the application's UI
 * thread so that callers on any thread can use them and get the clicked result back. Two public
 * overloads wrap one internal method. If building or showing the window throws, the error appears
 * in a standard WPF message box and MessageBoxResult.None is returned.
 */
using System;
using System.Windows;

namespace ZalroRia
{
    // Class to manage the UI
    public static class UIManager
    {
        /// <summary>
        /// A call with exactly three arguments binds here rather than to the overload below,
        /// because C# prefers the candidate that needs no default values; both give the Collapsed
        /// icon.
        /// </summary>
        public static MessageBoxResult MessageBox(string message, string caption, MessageBoxButton buttons)
        {
            try
            {
                return MessageBoxInternal(message, caption, buttons, CustomMessageBoxWindow.MessageBoxIcon.Collapsed);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return MessageBoxResult.None;
            }
        }

        public static MessageBoxResult MessageBox(string message, string caption = "", MessageBoxButton buttons = MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon iconType = CustomMessageBoxWindow.MessageBoxIcon.Collapsed, bool isYesButtonDefault = false, bool isOkButtonDefault = false)
        {
            try
            {
                return MessageBoxInternal(message, caption, buttons, iconType, isYesButtonDefault, isOkButtonDefault);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return MessageBoxResult.None;
            }
        }

        static MessageBoxResult MessageBoxInternal(string message, string caption, MessageBoxButton buttons, CustomMessageBoxWindow.MessageBoxIcon iconType, bool isYesButtonDefault = false, bool isOkButtonDefault = false)
        {
            MessageBoxResult result = MessageBoxResult.None;

            // Invoke blocks the caller until the delegate ends, and ShowDialog blocks until the
            // window closes, so result is set before it is returned.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // MessageBoxButton values are OK 0, OKCancel 1, YesNoCancel 3 and YesNo 4.
                // YesNoCancel lacks the 4 bit, so it is matched by value to show Yes and No.
                bool showYesNo = buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel;
                CustomMessageBoxWindow messageBox = new CustomMessageBoxWindow(caption, iconType)
                {
                    Message = message,
                    ShowYesButton = showYesNo,
                    ShowNoButton = showYesNo,
                    ShowOkButton = (buttons & MessageBoxButton.OK) == 0 && !showYesNo,
                    ShowOKCancelButton = (buttons & MessageBoxButton.OKCancel) == MessageBoxButton.OKCancel && !showYesNo
                };

                // Adjust button focus
                if (showYesNo)
                {
                    // isYesButtonDefault picks which of Yes or No Enter activates; No is the
                    // default.
                    messageBox.YesButton.IsDefault = isYesButtonDefault;
                    messageBox.NoButton.IsDefault = !isYesButtonDefault;
                }
                else if ((buttons & MessageBoxButton.OKCancel) == MessageBoxButton.OKCancel)
                {
                    // For OK/Cancel, Cancel is the default unless isOkButtonDefault is set.
                    messageBox.OkButton.IsDefault = isOkButtonDefault;
                    messageBox.CancelButton.IsDefault = !isOkButtonDefault;
                }
                else if ((buttons & MessageBoxButton.OK) == 0)
                {
                    // Of the defined values only OK gets here, since YesNo and YesNoCancel take
                    // the first branch and OKCancel the second; OK becomes the default button.
                    messageBox.OkButton.IsDefault = true;
                }

                messageBox.ShowDialog();

                result = messageBox.Result;
            });

            return result;
        }


        private static void HandleException(Exception ex)
        {
            // Uses the stock box so the error still shows when the custom window is what failed.
            System.Windows.MessageBox.Show($"An error occurred: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
