using ZalroRia.AcsBackupTool;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.Pages;
using ZalroRia.Settings;
using ZalroRia.SwitchUtils;
using ZalroRia.Support;
using ZalroRia.Telemetry;
using ZalroRia.UI;
using ZalroRia.Utils;
using ZalroRia.Utils.UpdateServices;
using ZalroRia.ViewModels;
using ZalroRia.Wizard;
using Telvonex.UI.Components;
using Microsoft.Extensions.DependencyInjection;

namespace ZalroRia.DependencyInjection;

/// <summary>
/// Contains extension methods for adding services to the <see cref="IServiceCollection"/>.
/// </summary>
public static class ServiceCollectionExtensions
{
    #region Public Methods

    /// <summary>
    /// Adds core services and ViewModels to the <see cref="IServiceCollection"/>.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The <see cref="IServiceCollection"/> with core services and ViewModels added.</returns>
    public static IServiceCollection AddCoreServices(this IServiceCollection services)
    {
        // Every core service is a singleton except AutoUpdateViewModel, which is transient so each
        // resolve yields a fresh view model; a singleton holding it would capture one instance for
        // its own lifetime.
        services
            .AddSingleton<ExceptionHandler>()
            .AddSingleton<IUserDialogService, WpfUserDialogService>()
            .AddSingleton<IUiDispatcher, WpfUiDispatcher>()
            .AddSingleton<IShellService, ShellService>()
            .AddSingleton<IFileSystemService, FileSystemService>()
            .AddSingleton<IFolderDialogService, WpfFolderDialogService>()
            .AddSingleton<INetworkConnectivityService, NetworkConnectivityService>()
            .AddSingleton<IApiService, ApiService>()
            .AddSingleton<IAcsQueryService, AcsQueryService>()
            .AddSingleton<IAcsPopupService, AcsPopupService>()
            .AddSingleton<ServerReportManager>()
            .AddSingleton<HttpClientFactory>()
            .AddSingleton<IUpdateService, AppUpdateService>()
            .AddSingleton<IFileDownloadService, FileDownloader>()
            .AddSingleton<IFileIntegrityService, FileIntegrityService>()
            .AddSingleton<IMsiInstallService, MsiInstallService>()
            .AddTransient<AutoUpdateViewModel>()
            .AddSingleton<PipeHandling.Security.IPipeAuthenticationService, PipeHandling.Security.PipeAuthenticationService>();
        return services;
    }

    /// <summary>
    /// Registers all services required by the <see cref="BackupToolPage"/> and its
    /// <see cref="BackupToolViewModel"/> (folder/file/storage/validation/backup services).
    /// </summary>
    public static IServiceCollection AddBackupToolServices(this IServiceCollection services)
    {
        // Settings
        services.AddSingleton<AcsBackupTool.Services.IBackupSettingsManager,
            AcsBackupTool.Services.BackupSettingsManager>();

        // File operations
        services.AddSingleton<AcsBackupTool.Services.IFileCopyService,
            AcsBackupTool.Services.FileCopyService>();
        // These are singletons, so any state they keep is shared by every backup view that
        // resolves them.
        services.AddSingleton<AcsBackupTool.Services.IFolderPickerService,
            AcsBackupTool.Services.FolderPickerService>();
        // Folder selection and storage probing.
        services.AddSingleton<AcsBackupTool.Services.IWindowsStorageApi>(_ => new AcsBackupTool.Services.WindowsStorageApi());
        // Factory lambdas wire the storage chain explicitly, so the probe always receives the
        // container's single IWindowsStorageApi and the selection service the single probe.
        services.AddSingleton<AcsBackupTool.Services.IFolderStorageProbe>(provider =>
            new AcsBackupTool.Services.FolderStorageProbe(provider.GetRequiredService<AcsBackupTool.Services.IWindowsStorageApi>()));
        // FolderSelectionService is registered as its concrete type with no interface, so
        // consumers must ask for the class itself.
        services.AddSingleton<AcsBackupTool.Services.FolderSelectionService>(provider =>
            new AcsBackupTool.Services.FolderSelectionService(provider.GetRequiredService<AcsBackupTool.Services.IFolderStorageProbe>()));
        // Browsing is registered after selection, but order does not matter here because the
        // container resolves lazily on first request.
        services.AddSingleton<AcsBackupTool.Services.IFolderBrowseService,
            AcsBackupTool.Services.FolderBrowseService>();

        // Backup orchestration
        services.AddTransient<AcsBackupTool.Services.IBackupService, AcsBackupTool.BackupService>();
        // Backup and timer services are transient, so each consumer gets its own instance and no
        // backup or timer state is shared between them.
        services.AddTransient<AcsBackupTool.Services.IBackupTimerService, AcsBackupTool.Services.BackupTimerService>();

        // Returning the same collection lets RegisterServices chain the calls.
        return services;
    }

    /// <summary>
    /// Adds telemetry-related services to the specified IServiceCollection.
    /// </summary>
    /// <remarks>This method registers all necessary telemetry components as singletons, including
    /// configuration, context, processing, permission management, transmission, and user interaction handling.
    /// Use this method when initializing telemetry features in an application that uses dependency
    /// injection.</remarks>
    /// <param name="services">The IServiceCollection to which telemetry services will be added. Cannot be null.</param>
    /// <returns>The same IServiceCollection instance, enabling method chaining.</returns>
    public static IServiceCollection AddTelemetryServices(this IServiceCollection services)
    {
        // Configuration is registered first only for readability; TelemetryContext and
        // TelemetryInstance both resolve from it at first use and then live for the container's
        // lifetime.
        services.AddSingleton<TelemetryConfiguration>();
        services.AddSingleton<TelemetryContext>(provider =>
            new TelemetryContext(provider.GetRequiredService<TelemetryConfiguration>()));
        // Singleton aligned with TelemetryContext (also a Singleton).
        services.AddSingleton<Telvonex.Telemetry.TelemetryInstance>(provider =>
            new Telvonex.Telemetry.TelemetryInstance(provider.GetRequiredService<TelemetryContext>()));
        services.AddSingleton<ITelemetryRecordManager, TelemetryRecordManager>();
        services.AddSingleton<ITelemetryProcessing, TelemetryProcessing>();
        services.AddSingleton<ITelemetryPermissionService, TelemetryPermissionService>();
        // Wrapping ITelemetryProcessing in a Lazy delays its construction until the transmission
        // service first reads Value, so building the transmission service does not build
        // processing.
        services.AddSingleton<Lazy<ITelemetryProcessing>>(provider =>
            new Lazy<ITelemetryProcessing>(provider.GetRequiredService<ITelemetryProcessing>));

        // Built by a factory because it takes a delegate argument, which the container cannot
        // supply on its own.
        services.AddSingleton<ITelemetryTransmissionService>(provider =>
        {
            // Closure instead of direct TelemetryContext resolution → avoids circular singleton dependency.
            Func<System.Collections.Generic.IDictionary<string, string>> customPropertiesProvider =
                () => provider.GetRequiredService<TelemetryContext>().BuildDynamicCustomProperties();

            // INetworkConnectivityService comes from AddCoreServices, so AddTelemetryServices
            // needs AddCoreServices on the same collection or resolving this throws.
            return new TelemetryTransmissionService(
                provider.GetRequiredService<ITelemetryPermissionService>(),
                provider.GetRequiredService<ITelemetryRecordManager>(),
                provider.GetRequiredService<Lazy<ITelemetryProcessing>>(),
                provider.GetRequiredService<Telvonex.Telemetry.TelemetryInstance>(),
                customPropertiesProvider,
                provider.GetRequiredService<INetworkConnectivityService>());
        });

        // Handler and service are singletons, so every caller shares one telemetry pipeline.
        services.AddSingleton<IUserInteractionHandler, UserInteractionHandler>();
        services.AddSingleton<ITelemetryService, TelemetryService>();
        return services;
    }

    /// <summary>
    /// Adds the UI components to the <see cref="IServiceCollection"/>.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The <see cref="IServiceCollection"/> with the UI components added.</returns>
    public static IServiceCollection AddUiComponents(this IServiceCollection services)
    {
        // Windows are transient, so each resolve creates a new window; a closed WPF window cannot
        // be shown again.
        services.AddTransient<MainAppWindow>();
        services.AddTransient<WizardWindow>();
        // BackupToolPage is a singleton, so navigating back returns the same page and whatever
        // state it holds.
        services.AddSingleton<BackupToolPage>();
        services.AddTransient<HomePage>();
        services.AddSettingsPage();
        services.AddSupportPage();
        services.AddTransient<AcsUserControlViewModel>();
        services.AddTransient<AcsUserControl>();
        services.AddTransient<CopyBackupFile>();

        // The SCV-specific UserControl is only registered on SCV-capable models.
        if (NvrModel.HasScv)
        {
            services.AddTransient<SCVUserControl>();
        }

        return services;
    }

    /// <summary>
    /// Adds theme services to the <see cref="IServiceCollection"/>.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The <see cref="IServiceCollection"/> with the theme services added.</returns>
    public static IServiceCollection AddThemeServices(this IServiceCollection services)
    {
        // Theme services are singletons so the whole app reads and changes one theme state.
        services.AddSingleton<IThemeSelectorService, ThemeSelectorService>();
        services.AddSingleton<IWindowsThemeReader, RegistryWindowsThemeReader>();
        services.AddSingleton<IThemeManager, ThemeManager>();
        return services;
    }

    #endregion
}
