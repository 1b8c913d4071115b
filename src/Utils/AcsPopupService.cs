using System;

namespace ZalroRia.Utils
{
    /// <summary>
    /// Default implementation of <see cref="IAcsPopupService"/> that
    /// forwards to <see cref="PopupService"/>.
    /// </summary>
    public class AcsPopupService : IAcsPopupService
    {
        /// <summary>
        /// Raised when the landing page popup is closed by the user.
        /// </summary>
        public event EventHandler LandingPageClosed
        {
            // Forwards to a static event on PopupService. Subscribers stay attached across
            // instances until they are removed.
            add { PopupService.LandingPageClosed += value; }
            remove { PopupService.LandingPageClosed -= value; }
        }

        /// <summary>
        /// Shows the ACS landing page popup.
        /// </summary>
        public void ShowLandingPage() => PopupService.ShowLandingPage();
    }
}
