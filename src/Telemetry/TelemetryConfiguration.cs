/*
 * Builds the settings snapshot that TelemetryContext copies into every telemetry client. Consent
 * and user id come from TelemetrySettingsProvider, build information comes from the static
 * TelemetryMetadata, and each instance gets a fresh session Guid. Everything is read once in the
 * constructor, so TelemetryMetadata.Initialize has to run first, or UserAgent, BuildType and
 * Environment keep their defaults.
 */
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Utils;

namespace ZalroRia.Telemetry
{
    public class TelemetryConfiguration
    {
        public bool MaySendTelemetryData { get; set; }
        public string UserId { get; private set; }
        public Guid SessionId { get; private set; }
        public string UserAgent { get; private set; }
        private string BuildType { get; set; }
        public EnvironmentType Environment { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string OperatingSystem { get; set; }
        public string ComputerModel { get; set; }

        public TelemetryConfiguration()
        {
            MaySendTelemetryData = TelemetrySettingsProvider.GetTelemetryStatus();
            UserId = TelemetrySettingsProvider.GetTelemetryUserId();
            SessionId = Guid.NewGuid(); //Unikt session ID som sätts vid appstart

            // TelemetryMetadata
            UserAgent = TelemetryMetadata.UserAgent;
            BuildType = TelemetryMetadata.BuildType;
            Environment = TelemetryMetadata.Environment;
            ProductName = @"ZalroRia";
            // A null CurrentVersion is reported as the text Unknown rather than left empty.
            ProductVersion = AppInfo.CurrentVersion?.ToString() ?? "Unknown";
            OperatingSystem = System.Environment.OSVersion.ToString();
            ComputerModel = NvrModel.ModelName;
            Log.Debug($"MaySendTelemetryData: {MaySendTelemetryData} | Environment: {Environment} | ProductVersion: {ProductVersion} | BuildType: {BuildType} | UserAgent: {UserAgent} | ComputerModel: {ComputerModel} | OperatingSystem: {OperatingSystem}");
        }
    }
}
