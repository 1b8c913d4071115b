/*
 * Adds one-call helpers on IUserDialogService for information, warning and error messages and a
 * Yes/No confirmation, each forwarding to Show with the matching icon after a null check on the
 * service.
 */
using System;
using ZalroRia.Controls;
using static ZalroRia.Controls.CustomMessageBoxWindow;

namespace ZalroRia.Utils
{
    public static class UserDialogServiceExtensions
    {
        public static void ShowInformation(this IUserDialogService dialogs, string message, string caption = "")
        {
            Require(dialogs).Show(message, caption, icon: MessageBoxIcon.Information);
        }

        public static void ShowWarning(this IUserDialogService dialogs, string message, string caption = "")
        {
            Require(dialogs).Show(message, caption, icon: MessageBoxIcon.Warning);
        }

        public static void ShowError(this IUserDialogService dialogs, string message, string caption = "")
        {
            Require(dialogs).Show(message, caption, icon: MessageBoxIcon.Error);
        }

        /// <summary>
        /// Returns true only for Yes; any other result, including None from a failed dialog, gives
        /// false.
        /// </summary>
        public static bool Confirm(this IUserDialogService dialogs, string message, string caption = "", bool isYesButtonDefault = false)
        {
            return Require(dialogs).Show(
                message,
                caption,
                buttons: System.Windows.MessageBoxButton.YesNo,
                icon: MessageBoxIcon.Question,
                isYesButtonDefault: isYesButtonDefault) == System.Windows.MessageBoxResult.Yes;
        }

        /// <summary>
        /// Extension methods can be called on a null receiver, so it is rejected here with
        /// ArgumentNullException.
        /// </summary>
        private static IUserDialogService Require(IUserDialogService dialogs)
        {
            return dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        }
    }
}
