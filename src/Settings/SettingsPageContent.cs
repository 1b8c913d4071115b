using System.Windows;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Utils;
using ZalroRia.ViewModels;

namespace ZalroRia.Settings;

/// <summary>Immutable settings content for one application session.</summary>
public sealed record SettingsPageContent(Translations Translation, bool IsWizardSupported, bool SupportsSwitchAccount);

/// <summary>Creates settings content from immutable application session decisions.</summary>
public static class SettingsPageContentFactory
{
	/// <summary>
	/// Offering the wizard needs both a supported image and an admin user; switch account support
	/// depends only on persistent login.
	/// </summary>
	public static SettingsPageContent Create(Translations translation, bool supportedImage, bool isAdmin, bool persistentSwitchLogin) =>
		new(translation, supportedImage && isAdmin, persistentSwitchLogin);
}
