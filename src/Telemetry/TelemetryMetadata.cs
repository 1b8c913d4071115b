/*
 * Holds process-wide build metadata read from attributes of the executing assembly, and every
 * property keeps its default until Initialize runs. Initialize reads the title, then the BuildType
 * metadata entry, then derives Environment from that entry, so the last two steps must stay in
 * this order.
 */
using ZalroRia.Utils;
using System.Reflection;

namespace ZalroRia.Telemetry
{
    public class TelemetryMetadata
    {
        public static string UserAgent { get; private set; } = "Default Title";
        public static string BuildType { get; private set; } = "Unknown";
        public static EnvironmentType Environment { get; private set; } = EnvironmentType.Unknown;
        /// <summary>
        /// Set once in UTC when the type is first used; Initialize does not change it.
        /// </summary>
        public static DateTime StartDateTime { get; private set; } = DateTime.UtcNow;

        public static void Initialize()
        {
            try
            {
                SetUserAgent();
                SetBuildType();
                SetEnvironmentFromBuildType();
                Log.Debug("Telemetry meta data initialized successfully.");
            }
            catch (Exception ex)
            {
                Log.Error($"Error during telemetry initialization: {ex.Message}\n{ex.StackTrace}");
                // Rethrown after logging, so the caller sees the failure, and any property already
                // set before it keeps its new value.
                throw;
            }
        }

        private static void SetUserAgent()
        {
            // Fetch the application title from the AssemblyTitle attribute
            var titleAttribute = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>();
            UserAgent = titleAttribute?.Title ?? "Default Title"; // Fallback to "Default Title" if AssemblyTitle is not set
        }

        private static void SetBuildType()
        {
            // Fetch BuildType from assembly metadata
            var assemblyMetadata = Assembly.GetExecutingAssembly()
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(attr => attr.Key == "BuildType");
            BuildType = assemblyMetadata?.Value ?? "Unknown";
        }

        private static void SetEnvironmentFromBuildType()
        {
            // The match is exact and case-sensitive on Dev, Test or Prod. Any other text, such as
            // dev or the Unknown default, gives EnvironmentType.Unknown.
            Environment = BuildType switch
            {
                "Dev" => EnvironmentType.Development,
                "Test" => EnvironmentType.Testing,
                "Prod" => EnvironmentType.Production,
                _ => EnvironmentType.Unknown
            };
        }
    }
}
