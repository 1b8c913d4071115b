/*
 * Registers the switch dashboard page, its card view models and controls, and the supporting
 * switch services with the dependency-injection container in one extension call. It returns the
 * collection so calls can be chained. Most cards pair a transient view model with a transient
 * control, so each resolution gets fresh instances. The page, the install state, the firmware and
 * switch-state view models, the login presenter and the power policy provider are singletons
 * shared across resolutions.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalroRia.ViewModels.SwitchDashboard;
using ZalroRia.Pages;
using ZalroRia.SwitchUtils;
using ZalroRia.Controls;
using ZalroRia.Controls.SwitchDashboard;
using ZalroRia.UI;

namespace ZalroRia.DependencyInjection
{
    public static class SwitchUIComponentsExtensions
    {
        public static IServiceCollection AddSwitchUIComponents(this IServiceCollection services)
        {
            services.AddSingleton<SwitchDashboardPage>();   
            services.AddTransient<DashboardViewModel>();
            services.AddSingleton<SwitchInstallState>();
            // Forwards the interface to the same singleton, so ISwitchInstallState and
            // SwitchInstallState resolve to one shared instance; registering the interface with
            // its own implementation type would create a second one.
            services.AddSingleton<ISwitchInstallState>(sp => sp.GetRequiredService<SwitchInstallState>());
            services.AddSingleton<ViewModels.SwitchFirmwareViewModel>();
            services.AddTransient<Controls.SwitchFirmwareControl>();
            services.AddTransient<ViewModels.SwitchLoginViewModel>();
            services.AddTransient<Controls.SwitchLoginUserControl>();
            // The factory delegate lets a holder create a new login control on each call, since
            // the control is transient; the delegate resolves from the provider that built it.
            services.AddTransient<System.Func<ZalroRia.Controls.SwitchLoginUserControl>>(provider =>
                () => provider.GetRequiredService<ZalroRia.Controls.SwitchLoginUserControl>()
);
            services.AddSingleton<ISwitchLoginPresenter, WpfSwitchLoginPresenter>();
            // This is a singleton while FirmwareCardControl is transient, so every resolution of
            // this view model returns the same instance.
            services.AddSingleton<FirmwareCardViewModel>();
            services.AddTransient<FirmwareCardControl>();
            services.AddTransient<SerialNumberCardViewModel>();
            services.AddTransient<SerialNumberCardControl>();
            services.AddTransient<ActivePortsCardViewModel>();
            services.AddTransient<ActivePortsCardControl>();
            services.AddSingleton<SwitchStateViewModel>();
            services.AddTransient<SwitchStatusControl>();
            services.AddTransient<UptimeCardViewModel>();
            services.AddTransient<UptimeControl>();
            services.AddTransient<LogsCardViewModel>();
            services.AddTransient<LogsCardControl>();

            services.AddTransient<BitrateCardViewModel>();
            services.AddTransient<BitrateCardControl>();

            services.AddTransient<PoeUsageCardViewModel>();
            services.AddTransient<PoeUsageCardControl>();

            services.AddTransient<AllocatePowerCardViewModel>();
            services.AddTransient<AllocatePowerCardControl>();

            services.AddTransient<PowerRequestedCardViewModel>();
            services.AddTransient<PowerRequestedCardControl>();
            
            services.AddTransient<NetworkOverviewViewModel>();
            services.AddTransient<NetworkOverviewControl>();
            
            services.AddTransient<DhcpOverviewViewModel>();
            services.AddTransient<DhcpOverviewCardControl>();

            services.AddTransient<ReservedPowerCardViewModel>();
            services.AddTransient<ReservedPowerCardControl>();

            services.AddSingleton<PowerPolicyProvider>();
            services.AddTransient<PoeControllerCardViewModel>();
            services.AddTransient<PoeControllerCardControl>();


            return services;
        }
    }
}
