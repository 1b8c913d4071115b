/*
 * Shows the ACS landing page and raises an event when it closes.
 */
using System;

namespace ZalroRia.Utils;

public interface IAcsPopupService
{
    event EventHandler LandingPageClosed;
    void ShowLandingPage();
}
