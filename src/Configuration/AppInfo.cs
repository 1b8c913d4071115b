using ZalroRia.DataModels;
using ZalroRia.DependencyInjection;
using ZalroRia.Telemetry;
using ZalroRia.Utils;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace ZalroRia.Configuration
{
    /// <summary>
    /// Provides application information and initialization logic.
    /// </summary>
    public static class AppInfo
    {
        /// <summary>
        /// Set lazily from the base directory on first read and never changed afterwards.
        /// </summary>
        private static string? _projectPath = null;

        /// <summary>
        /// Gets the current version of the application (major.minor.build).
        /// </summary>
        public static Version CurrentVersion { get; private set; }

        /// <summary>
        /// Gets the application translations loaded from language files.
        /// </summary>
        public static Translations? Translation { get; private set; }
        
        /// <summary>
        /// Gets the project path, initializing it if necessary.
        /// </summary>
        public static string ProjectPath
        {
            // Not thread-safe, but concurrent first reads would store the same value.
            get
            {
                if (_projectPath == null)
                {
                    _projectPath = AppDomain.CurrentDomain.BaseDirectory;
                }

                return _projectPath;
            }
        }
        
        /// <summary>
        /// Initializes the application, including version, translations, model, and theme settings.
        /// </summary>
        public static void Initialize()
        {
            // Order matters: translations and model come before the theme and logging, and the
            // exception handler is installed last, after telemetry, so it can rely on both being
            // ready.
            SetCurrentVersion();
            LoadTranslations();
            GetModel();
            ApplyThemeSettings();
            Log.Initialize();
            ConfigureGlobalLayoutRounding();
            InitializeTelemetryService();
            InitializeExceptionHandler();
        }

        /// <summary>
        /// Initializes only the essential services needed for SafeMode operation.
        /// </summary>
        public static void InitializeEssentials()
        {
            // Only initialize what's needed for the wizard to display
            LoadTranslations();
            // Translations load before logging here, so any failure while loading them happens
            // before the log exists.
            Log.Initialize();
            // Skip version, model, theme, telemetry - not needed for basic wizard
        }
        
        /// <summary>
        /// Sets the current version of the application.
        /// </summary>
        internal static void SetCurrentVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Revision is dropped so version comparisons use only major, minor and build. This
            // throws if the assembly has no version.
            CurrentVersion = new Version(version.Major, version.Minor, version.Build);
        }

        /// <summary>
        /// Loads translations from the context-specific language files.
        /// </summary>
        private static void LoadTranslations()
        {
            // The language folder is resolved relative to the executable directory, not the
            // working directory.
            Translation = LanguageUtils.LoadTranslation<Translations>(Path.Combine(ProjectPath, "Language"));
        }

        /// <summary>
        /// Applies the Windows theme, falling back to the light theme.
        /// </summary>
        private static void ApplyThemeSettings()
        {
            // Requires the service provider to have been built before Initialize is called.
            var themeManager = ServiceProviderBuilder.ServiceProvider.GetRequiredService<IThemeManager>();
            themeManager.ApplyWindowsThemeOrDefault(AppTheme.Light);
        }

        /// <summary>
        /// Initializes the recorder model.
        /// </summary>
        private static void GetModel()
        {
            NvrModel.Initialize();
        }

        /// <summary>
        /// Configures global layout rounding to improve rendering on non-pixel-aligned DPI scales.
        /// </summary>
        private static void ConfigureGlobalLayoutRounding()
        {
            // A class handler on FrameworkElement runs for every element loaded afterwards in the
            // process, so rounding does not need setting per control.
            EventManager.RegisterClassHandler(
                typeof(FrameworkElement),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) =>
                {
                    if (sender is FrameworkElement element)
                    {
                        element.UseLayoutRounding = true;
                    }
                })
            );
        }

        /// <summary>
        /// Resolves and starts the telemetry service to enable usage tracking.
        /// </summary>
        private static void InitializeTelemetryService()
        {
            // Metadata is set up before the service starts; a resolution failure is logged and
            // rethrown so startup stops.
            TelemetryMetadata.Initialize();
            try
            {
                var telemetryService = ServiceProviderBuilder.ServiceProvider
                    .GetRequiredService<ITelemetryService>();
                
                telemetryService.Start();
            }
            catch (Exception ex)
            {
                Log.Error($"Error resolving ITelemetryService: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Initializes the global exception handler to capture unhandled exceptions.
        /// </summary>
        private static void InitializeExceptionHandler()
        {
            var exceptionHandler = ServiceProviderBuilder.ServiceProvider
                .GetRequiredService<ExceptionHandler>();
            exceptionHandler.Initialize();
        }
    }
}
