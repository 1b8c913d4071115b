using ZalroRia.DataModels;
using ZalroRia.Pages;
using ZalroRia.SwitchUtils;
using ZalroRia.Telemetry;
using ZalroRia.Utils;
using ZalroRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using ZalroRia.Configuration;

namespace ZalroRia.Support
{
    /// <summary>
    /// Registers the support page together with either switch-aware or standalone support services and system reporting
    /// </summary>
    public static class SupportPageServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the support page and the services it needs, choosing the switch-capable implementations when the device model supports a PoE switch
        /// </summary>
        public static IServiceCollection AddSupportPage(this IServiceCollection services)
        {
            // The page is constructed through DI so every dependency on it stays explicit and the page itself holds no service locator reference
            services.AddTransient<Pages.SupportPage>();
            services.AddTransient<SupportPageViewModel>();

            // View models are transient, so the per-session reporting state belongs in a singleton
            services.AddSingleton<SystemReportSessionCoordinator>();
            // The factory resolves the coordinator first so the singleton exists before any report
            // view model is created.
            services.AddTransient<SystemReportViewModel>(provider =>
            {
                // Resolving the coordinator first instantiates it before the view model is created
                _ = provider.GetRequiredService<SystemReportSessionCoordinator>();

                // ActivatorUtilities fills the remaining constructor parameters from the provider.
                return ActivatorUtilities.CreateInstance<SystemReportViewModel>(provider);
            });

            // UI state lives in singletons so it persists across navigations; no page holds a reference to it
            services.AddSingleton<SupportPageUiState>();
            services.AddSingleton<SystemReportUiState>();

            // The static content is computed once at startup from the loaded culture and model rather than being re-derived on every page build
            services.AddSingleton(_ => CreateCurrentContent());

            // The branch is taken once at registration; changing the model afterwards does not
            // swap the switch services.
            if (NvrModel.SupportMacFiltering)
            {
                AddWithSwitch(services);
            }
            else
            {
                AddStandalone(services);
            }

            return services;
        }

        /// <summary>
        /// This reads global static state, so it must run after translations, language and model
        /// are loaded.
        /// </summary>
        private static SupportPageContent CreateCurrentContent()
        {
            return SupportPageContentFactory.Create(
                AppInfo.Translation,
                NvrModel.ModelName,
                NvrModel.WebUrl,
                LanguageUtils.Language,
                System.Globalization.CultureInfo.CurrentUICulture,
                AppInfo.ProjectPath);
        }

        /// <summary>
        /// The switch-aware report service needs SwitchMonitor, ApiCommandExecutor and TokenManager
        /// to be registered elsewhere, or resolving it fails.
        /// </summary>
        private static void AddWithSwitch(IServiceCollection services)
        {
            services.AddSingleton<ISupportSwitchService, SupportSwitchService>();
            services.AddSingleton<ISystemReportService>(provider => SystemReportService.WithSwitch(
                provider.GetRequiredService<ServerReportManager>(),
                provider.GetRequiredService<SwitchMonitor>(),
                provider.GetRequiredService<ApiCommandExecutor>(),
                provider.GetRequiredService<TokenManager>(),
                provider.GetRequiredService<ITelemetryService>()));
        }

        /// <summary>
        /// The standalone report service needs only the report manager and telemetry.
        /// </summary>
        private static void AddStandalone(IServiceCollection services)
        {
            services.AddSingleton<ISupportSwitchService, NoSwitchSupportService>();
            services.AddSingleton<ISystemReportService>(provider => SystemReportService.Standalone(
                provider.GetRequiredService<ServerReportManager>(),
                provider.GetRequiredService<ITelemetryService>()));
        }
    }
}
