/*
 * Registers the PoE MCU services: the transport and client are singletons shared by every
 * consumer, while the view model and dashboard page are transient, so each page gets its own view
 * model and disposes it on unload.
 */
using ZalroRia.Pages;
using ZalroRia.PoeMcu.Communication;
using ZalroRia.PoeMcu.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ZalroRia.DependencyInjection;

public static class PoeMcuServiceCollectionExtensions
{
    public static IServiceCollection AddPoeMcuComponents(this IServiceCollection services)
    {
        services.AddSingleton<IPoeMcuTransport, SpbDriverPoeMcuTransport>();
        services.AddSingleton<IPoeMcuClient, PoeMcuClient>();

        services.AddTransient<PoeMcuViewModel>();
        services.AddTransient<PoeMcuSwitchDashboardPage>();

        return services;
    }
}
