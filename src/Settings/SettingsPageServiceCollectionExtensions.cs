/*
 * Registers the settings page and what it needs. Page content is a singleton computed once from
 * the session translation, wizard support, admin membership and persistent switch login support.
 * Actions, restart confirmation, view model and page are transient.
 */
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Pages;
using ZalroRia.SwitchUtils;
using ZalroRia.Telemetry;
using ZalroRia.Utils;
using ZalroRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ZalroRia.Settings;

public static class SettingsPageServiceCollectionExtensions
{
	public static IServiceCollection AddSettingsPage(this IServiceCollection services)
	{
		services.AddSingleton(_ => SettingsPageContentFactory.Create(AppInfo.Translation, WindowsImageUtils.IsWizardSupported(), AdminUtils.IsUserAdminGroup(), NvrModel.SupportsPersistentSwitchLogin));
		services.AddSingleton<SettingsPageUiState>();
		// The update view model is resolved through a factory, only when a check first runs; the
		// logout service is optional (GetService), and SettingsPageActions treats null as
		// unavailable.
		services.AddTransient<ISettingsPageActions>(provider => new SettingsPageActions(provider.GetRequiredService<ITelemetryService>(), () => provider.GetRequiredService<AutoUpdateViewModel>(), provider.GetService<ISwitchLogoutService>()));
		services.AddTransient<IWizardRestartConfirmation, WpfWizardRestartConfirmation>();
		services.AddTransient<SettingsPageViewModel>();
		services.AddTransient<Pages.SettingsPage>();
		return services;
	}
}
