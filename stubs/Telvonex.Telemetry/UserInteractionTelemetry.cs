// Stand-in for the UI interaction telemetry of the maker's UI library (Telvonex.UI.Telemetry):
// the static event the app subscribes to, its arguments, and the raise method the UI library
// stand-in's controls call.
namespace Telvonex.UI.Telemetry
{
    public static class UserInteractionTelemetry
    {
        public static event EventHandler<UserInteractionEventArgs>? InteractionTriggered;

        public static void Raise(object sender, UserInteractionEventArgs e) => InteractionTriggered?.Invoke(sender, e);
    }

    public class UserInteractionEventArgs : EventArgs
    {
        public string TelemetryName { get; init; } = "";
        public string TelemetrySource { get; init; } = "";
        public string TelemetryType { get; init; } = "";
        public string ActionType { get; init; } = "";
        public string? ExtraValue { get; init; }
    }
}
