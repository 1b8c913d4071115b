/*
 * Shows a message box built from a message plus optional caption, buttons, icon, default-button
 * and topmost settings, and returns the WPF MessageBoxResult; only the message is required.
 */
using ZalroRia.Controls;
using System.Windows;

namespace ZalroRia.Utils;

public interface IUserDialogService
{
    MessageBoxResult Show(
        string message,
        string caption = "",
        MessageBoxButton buttons = MessageBoxButton.OK,
        CustomMessageBoxWindow.MessageBoxIcon icon = CustomMessageBoxWindow.MessageBoxIcon.Collapsed,
        bool isYesButtonDefault = false,
        bool isOkButtonDefault = false,
        bool isTopmost = false);
}
