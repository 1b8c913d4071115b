/*
 * Shows a login control in a host overlay above some content, and undoes that again. Show and
 * RestoreIfHosted make the overlay visible, blur the content and optionally disable it; Hide
 * clears the host and resets the effect. LoginPresentationChrome.Blur is shared with
 * WpfSwitchLoginPresenter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace ZalroRia.UI;

internal sealed class LoginOverlayHost
{
    private readonly UIElement _overlay;
    private readonly ContentControl _host;
    private readonly UIElement _content;
    private readonly bool _disableContentWhileShown;
    private readonly Func<Effect?>? _restoreEffect;

    public LoginOverlayHost(
        UIElement overlay,
        ContentControl host,
        UIElement content,
        bool disableContentWhileShown = false,
        Func<Effect?>? restoreEffect = null)
    {
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _disableContentWhileShown = disableContentWhileShown;
        _restoreEffect = restoreEffect;
    }

    public void Show(UIElement loginControl)
    {
        _host.Content = loginControl;
        ApplyChrome();
    }

    /// <summary>
    /// Re-applies the visible overlay, the blur and the disabling only while a control is still
    /// hosted; with an empty host nothing changes.
    /// </summary>
    public void RestoreIfHosted()
    {
        if (_host.Content != null)
            ApplyChrome();
    }

    public void Hide()
    {
        _overlay.Visibility = Visibility.Hidden;
        _host.Content = null;
        // With no restoreEffect delegate the effect becomes null, which removes the blur without
        // bringing back any earlier effect.
        _content.Effect = _restoreEffect?.Invoke();
        if (_disableContentWhileShown)
            _content.IsEnabled = true;
    }

    private void ApplyChrome()
    {
        _overlay.Visibility = Visibility.Visible;
        LoginPresentationChrome.Blur(_content);
        if (_disableContentWhileShown)
            _content.IsEnabled = false;
    }
}

internal static class LoginPresentationChrome
{
    internal static void Blur(UIElement? content)
    {
        // A null element is ignored; otherwise any existing effect is replaced by a blur of radius
        // 10.
        if (content is not null)
            content.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 10 };
    }
}
