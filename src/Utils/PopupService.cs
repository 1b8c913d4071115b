using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ZalroRia.Controls;
using ZalroRia.ViewModels;

namespace ZalroRia.Utils
{
    /// <summary>
    /// Manages popup UI elements and their blur effects across the application.
    /// Provides centralized control for showing, hiding, and managing popup windows.
    /// </summary>
    public static class PopupService
    {
        private static Window _popupWindow;

        /// <summary>
        /// Event raised when the landing page popup window is closed.
        /// </summary>
        public static event EventHandler LandingPageClosed;
        /// <summary>
        /// Event raised when the ACS5 Info popup window is closed.
        /// </summary>
        public static event EventHandler Acs5InfoClosed;
        /// <summary>
        /// Event raised when the hardware mismatch control popup window is closed.
        /// </summary>
        public static event EventHandler HardwareMismatchControlWindowClosed;

        /// <summary>
        /// Applies a blur effect to the main window content to indicate modal state.
        /// </summary>
        /// <param name="mainContent">The main content element to blur.</param>
        private static void ApplyBlurEffect(UIElement? mainContent)
        {
            if (mainContent is null)
                return;

            mainContent.Effect = new BlurEffect { Radius = 10 };
        }

        /// <summary>
        /// Removes the blur effect from the specified UI element.
        /// </summary>
        /// <param name="mainContent">The UI element to remove the blur effect from.</param>
        private static void ClearBlurEffect(UIElement? mainContent)
        {
            if (mainContent is not null)
            {
                mainContent.Effect = null;
            }
        }

        /// <summary>
        /// Displays a UI element in a popup window with a blur effect on the main content.
        /// </summary>
        /// <param name="content">The UI element to display in the popup.</param>
        /// <param name="onClosed">Optional callback invoked when the popup is closed.</param>
        public static void ShowPopupWindow(UIElement content, Action onClosed = null)
        {
            UIElement? mainContent = Application.Current.MainWindow.Content as UIElement;

            // Only one popup exists at a time; a second request while one is loaded just brings
            // the existing popup to the front and drops the new content and callback.
            if (_popupWindow is null || !_popupWindow.IsLoaded)
            {
                ApplyBlurEffect(mainContent);

                // A window that was created but never loaded is closed before it is replaced.
                _popupWindow?.Close();

                Window window = new()
                {
                    Content = content,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                _popupWindow = window;

                var owner = Application.Current?.MainWindow;
                // Owner may only be set to a window that has been shown; without an owner,
                // CenterOwner has nothing to center on.
                if (owner is { IsLoaded: true })
                    _popupWindow.Owner = owner;

                _popupWindow.Closed += (sender, args) =>
                {
                    // Clearing the field first lets onClosed open the next popup right away.
                    _popupWindow = null;
                    ClearBlurEffect(mainContent);
                    onClosed?.Invoke();
                };
                // ShowDialog blocks until the popup closes, so this method returns only after the
                // Closed handler and onClosed have run.
                _popupWindow.ShowDialog();
            }
            else
            {
                if (_popupWindow.WindowState == WindowState.Minimized)
                    _popupWindow.WindowState = WindowState.Normal;

                _popupWindow.Activate();
            }
        }

        /// <summary>
        /// Closes the currently open popup window if it exists and is loaded.
        /// </summary>
        public static void ClosePopupWindow()
        {
            if (_popupWindow is not null && _popupWindow.IsLoaded)
                _popupWindow.Close();
        }

        /// <summary>
        /// Shows the landing page popup window with ACS Pro user control.
        /// </summary>
        public static void ShowLandingPage()
        {
            PopupService.ShowPopupWindow(
                new AcsProUserControl(),
                () => LandingPageClosed?.Invoke(null, EventArgs.Empty)
            );
        }

        /// <summary>
        /// Shows the ACS5 Info popup window.
        /// </summary>
        public static void ShowAcs5InfoPage()
        {
            ShowPopupWindow(
                new Acs5InfoUserControl(),
                () => Acs5InfoClosed?.Invoke(null, EventArgs.Empty)
            );
        }

        public static void ShowHardwareMismatchControl()
        {
            PopupService.ShowPopupWindow(
                new HardwareMismatchControl(),
                () => HardwareMismatchControlWindowClosed?.Invoke(null, EventArgs.Empty)
            );
        }


        public static void ShowNetworkTopologyControl()
        {
            PopupService.ShowPopupWindow(
                new NetworkTopologyControl(),
                () => HardwareMismatchControlWindowClosed?.Invoke(null, EventArgs.Empty)
            );
        }

        public static void ShowAutoUpdatePopup(AutoUpdateViewModel autoUpdateViewModel)
        {
            ShowAutoUpdatePopup(
                Application.Current?.MainWindow,
                () => new AutoUpdateUserControl(autoUpdateViewModel),
                w => w.ShowDialog());
        }

        /// <summary>
        /// The owner, content factory and show action are parameters so a caller can supply them;
        /// the public overload uses MainWindow and ShowDialog.
        /// </summary>
        internal static void ShowAutoUpdatePopup(
            Window? owner,
            Func<UIElement> createContent,
            Action<Window> showDialog)
        {
            UIElement? mainContent = owner?.Content as UIElement;
            // Capture the existing effect so we restore the actual state rather than assuming
            // null — ShowPopupWindow may have left a BlurEffect on the same element.
            Effect? previousEffect = mainContent?.Effect;
            Window? popupWindow = null;
            try
            {
                ApplyBlurEffect(mainContent);

                Window window = new()
                {
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
                popupWindow = window;
                // Content is created inside the try, so if its constructor throws, the finally
                // still removes the blur.
                popupWindow.Content = createContent();
                // Only a window that has been shown can act as Owner, so assign it
                // only when the host window is loaded.
                if (owner is { IsLoaded: true })
                    popupWindow.Owner = owner;
                showDialog(popupWindow);
            }
            finally
            {
                // Close after the dialog has returned has nothing left to do; it mainly closes the
                // window when showDialog or content creation threw.
                try { popupWindow?.Close(); }
                finally
                {
                    // Restore the exact prior effect (not simply clear it) so a BlurEffect
                    // set by ShowPopupWindow is not silently dropped.
                    if (mainContent is not null)
                        mainContent.Effect = previousEffect;
                }
            }
        }
    }
}
