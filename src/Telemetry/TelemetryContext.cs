using Telvonex.Telemetry;
using ZalroRia.Utils;

namespace ZalroRia.Telemetry
{
    public class TelemetryContext : ITelemetryContext
    {
        private readonly TelemetryConfiguration _configuration;

        /// <summary>
        /// The environment must be a key in InstrumentationKeysPerEnvironment, or the indexer
        /// throws KeyNotFoundException.
        /// </summary>
        public TelemetryContext(TelemetryConfiguration configuration)
        {
            _configuration = configuration;

            // Sätt värden baserat på global information
            InstrumentationKey = InstrumentationKeysPerEnvironment[configuration.Environment];
            UserId = configuration.UserId;
            SessionId = configuration.SessionId.ToString();
            UserAgent = configuration.UserAgent;
            ProductName = configuration.ProductName;
            ProductVersion = configuration.ProductVersion;
            OperatingSystem = configuration.OperatingSystem;
        }

        // Implementera ITelemetryContext
        public string InstrumentationKey { get; }
        public string UserId { get; }
        public string SessionId { get; }
        public string UserAgent { get; }
        public string ProductName { get; }
        public string ProductVersion { get; }
        public string OperatingSystem { get; }

        // Message limiter properties
        public bool MessageLimiterActive => true;
        public int MessageLimiterMaxMessages => 150;
        public TimeSpan MessageLimiterOvertimeSpan => TimeSpan.FromMinutes(1);

        private static readonly Dictionary<EnvironmentType, string> InstrumentationKeysPerEnvironment =
            new()
            {
                {EnvironmentType.Development, "<development-instrumentation-key>"},         // Azure Analytics
                {EnvironmentType.Testing, "testing-key-here"},          // Testing key
                {EnvironmentType.Production, "<production-instrumentation-key>"},         // Azure Analytics
                {EnvironmentType.Unknown, "Unknown"}
            };


        /// <summary>
        /// Null means no custom processors are added.
        /// </summary>
        public IExtendedTelemetryProcessor[] GetCustomExtendedTelemetryProcessor()
        {
            return null;
        }

        /// <summary>
        /// This property holds custom properties that are included in every telemetry record.
        /// The properties are built anew each time the property is read.
        /// </summary>
        public IDictionary<string, string> CustomProperties => BuildDynamicCustomProperties();

        /// <summary>
        /// Constructs a dictionary of custom properties describing the computer model and the installed ACS version.
        /// </summary>
        /// <returns>
        /// A dictionary containing custom properties for telemetry messages.
        /// </returns>
        public IDictionary<string, string> BuildDynamicCustomProperties()
        {
            // The ACS values are read again each time, so every record reflects the current
            // installation state. A missing version gives an empty string.
            var customProperties = new Dictionary<string, string>
            {
                { "ComputerModel", _configuration.ComputerModel},
                { "AcsInstalledVersion", AcsUtils.GetInstalledVersion()?.ToString() ?? "" },
                { "IsAcsProInstalled", AcsUtils.IsProVersionInstalled().ToString() }
            };

            return customProperties;
        }
    }
}
