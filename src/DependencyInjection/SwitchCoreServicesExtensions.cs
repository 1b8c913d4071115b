using ZalroRia.SwitchUtils;
using ZalroRia.SwitchUtils.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace ZalroRia.DependencyInjection;

/// <summary>
/// DI registrations for the SwitchUtils stack: command execution, discovery, monitoring,
/// credentials, authentication and logout.
/// </summary>
public static class SwitchCoreServicesExtensions
{
    /// <summary>
    /// Called only when NvrModel.HasManagedSwitch is true; on other models none of these types can
    /// be resolved.
    /// </summary>
    public static IServiceCollection AddSwitchCoreServices(this IServiceCollection services)
    {
        // ApiCommandExecutor (singleton): switch-command executor.
        services.AddSingleton<ApiCommandExecutor>();

        // mDNS resolver primitive (Zeroconf-backed).
        services.AddSingleton<IMdnsResolver, ZeroconfMdnsResolver>();

        // Detection value provider (bare concrete; no seam).
        services.AddSingleton<SwitchDetection>();

        // Switch-monitor lifecycle coordinator. Registered bare (no interface) so the concrete type
        // is injectable directly.
        services.AddSingleton<SwitchMonitor>();

        // Switch discovery prompt.
        services.AddSingleton<ISwitchDiscoveryPrompt, SwitchDiscoveryPrompt>();

        // Distinct wrong-subnet warning, separate from ISwitchDiscoveryPrompt.
        services.AddSingleton<ISubnetMismatchPrompt, SubnetMismatchPrompt>();

        // Singleton credential store.
        services.AddSingleton<ICredentialStore, WindowsCredentialStore>();

        // Token manager (session cache).
        services.AddSingleton<TokenManager>();

        // Single authenticator instance.
        services.AddSingleton<SwitchAuthenticator>();

        // Verify-only authentication check.
        services.AddSingleton<SwitchAuthenticationChecker>();

        // Logout service.
        services.AddSingleton<ISwitchLogoutService, SwitchLogoutService>();

        // ProtocolResolver is registered as its concrete type, so consumers must ask for the class
        // itself.
        services.AddSingleton<ProtocolResolver>();

        // PoE budget provider.
        services.AddSingleton<PowerBudgetProvider>();

        // Returning the collection lets the caller chain AddSwitchUIComponents.
        return services;
    }
}
