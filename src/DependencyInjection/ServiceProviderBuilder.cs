using ZalroRia.DataModels;
using Microsoft.Extensions.DependencyInjection;

namespace ZalroRia.DependencyInjection;

/// <summary>
/// Provides a singleton instance of <see cref="IServiceProvider"/> for the application,
/// configured with all necessary services for dependency injection.
/// </summary>
public static class ServiceProviderBuilder
{
    #region Private Fields

    /// <summary>
    /// The singleton instance of the <see cref="ServiceProvider"/>. Responsible for resolving services for dependency injection.
    /// </summary>
    private static ServiceProvider? _serviceProvider;

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets the singleton instance of the <see cref="IServiceProvider"/> for the application.
    /// </summary>
    public static IServiceProvider ServiceProvider
    {
        // The first read builds the container; after Dispose the next read builds a new one, with
        // a new set of singletons.
        get
        {
            // If the service provider is null, build and return a new service provider instance.
            return _serviceProvider ??= BuildServiceProvider();
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Disposes the service provider.
    /// </summary>
    public static void Dispose()
    {
        // Disposing the provider also disposes the disposable singletons it created.
        _serviceProvider?.Dispose();
        // Clearing the field lets a later read of ServiceProvider rebuild instead of returning a
        // disposed provider.
        _serviceProvider = null;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Builds and returns an <see cref="IServiceProvider"/> with all the required services registered.
    /// </summary>
    /// <returns>The configured service provider.</returns>
    private static ServiceProvider BuildServiceProvider()
    {
        // This check must come before registration because RegisterServices and AddUiComponents
        // read NvrModel flags once, while registering.
        EnsureModelInitialized();
        return RegisterServices(new ServiceCollection())
            .BuildServiceProvider();
    }

    internal static void EnsureModelInitialized()
    {
        // Throwing here leaves _serviceProvider null, so once the model is initialized a later
        // read can still build the container.
        if (!NvrModel.IsInitialized)
        {
            // Service registration branches on the detected model. If the container is built
            // before the model is resolved, those registrations are permanently omitted.
            // Fail fast and loud instead.
            throw new InvalidOperationException(
                "The DI service provider was built before NvrModel.Initialize() ran. Registrations are " +
                "conditional on the detected model (HasManagedSwitch/HasPoeManagedSwitch/HasScv), so " +
                "building the container first permanently omits those services (e.g. SwitchMonitor). " +
                "Ensure the model is initialized (AppInfo.Initialize) before resolving from DI.");
        }
    }

    /// <summary>
    /// Registers the services required for the application.
    /// </summary>
    /// <param name="services">The service collection to which the services are added.</param>
    /// <returns>The service collection with all the required services registered.</returns>
    internal static IServiceCollection RegisterServices(IServiceCollection services)
    {
        // Core services go in first because the telemetry transmission factory resolves
        // INetworkConnectivityService from them.
        services.AddCoreServices()
                .AddThemeServices()
                .AddBackupToolServices()
                .AddTelemetryServices();

        // switch monitoring is Managed-Switch only. Gate the whole subsystem on the capability.
        if (DataModels.NvrModel.HasManagedSwitch)
        {
            // SwitchUtils DI (auth, discovery, monitor) + the switch UI components,
            // registered ahead of AddUiComponents().
            services.AddSwitchCoreServices()
                    .AddSwitchUIComponents();
        }

        // PoE MCU panel is PoE-Managed-Switch only.
        if (DataModels.NvrModel.HasPoeManagedSwitch)
        {
            // This is checked separately from HasManagedSwitch, so its registration depends only
            // on HasPoeManagedSwitch.
            services.AddPoeMcuComponents();
        }

        // UI components are added last, after the optional switch and PoE registrations.
        services.AddUiComponents();

        // The collection is returned unbuilt, so the caller decides when to build it.
        return services;
    }

    #endregion
}
