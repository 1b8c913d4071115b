/*
 * Implements IUserDialogService by passing every argument unchanged to UIManager.MessageBox.
 * Dialogs therefore run on the dispatcher, and an error comes back as MessageBoxResult.None.
 */
using ZalroRia.Controls;
using static ZalroRia.Controls.CustomMessageBoxWindow;

namespace ZalroRia.Utils
{
    public sealed class WpfUserDialogService : IUserDialogService
    {
        public System.Windows.MessageBoxResult Show(
            string message,
            string caption = "",
            System.Windows.MessageBoxButton buttons = System.Windows.MessageBoxButton.OK,
            MessageBoxIcon icon = MessageBoxIcon.Collapsed,
            bool isYesButtonDefault = false,
            bool isOkButtonDefault = false,
            bool isTopmost = false)
        {
            return UIManager.MessageBox(
                message,
                caption,
                buttons,
                icon,
                isYesButtonDefault,
                isOkButtonDefault,
                isTopmost);
        }
    }
}
