using System;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace ZalroRia.AcsBackupTool.Services
{
    /// <summary>
    /// The native Windows folder dialog, modal to the window behind the given handle.
    /// </summary>
    public static class Win32FolderPicker
    {
        /// <summary>
        /// Returns the chosen folder, or null when the dialog is cancelled.
        /// </summary>
        public static string? PickFolder(IntPtr owner)
        {
            var dialog = new OpenFolderDialog();
            bool? chosen = HwndSource.FromHwnd(owner)?.RootVisual is Window window
                ? dialog.ShowDialog(window)
                : dialog.ShowDialog();
            return chosen == true ? dialog.FolderName : null;
        }
    }
}
