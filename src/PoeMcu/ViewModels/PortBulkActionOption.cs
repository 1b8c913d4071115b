/*
 * Supplies the two bulk choices, turn all ports on or off, as a list built once by the static
 * initializer. Labels are translated, with English fallbacks, and ToString returns the label for
 * display.
 */
using System.Collections.Generic;
using ZalroRia.Configuration;

namespace ZalroRia.PoeMcu.ViewModels;

public sealed record PortBulkActionOption(bool Enable, string DisplayName)
{
    public static IReadOnlyList<PortBulkActionOption> All { get; } = BuildOptions();

    private static IReadOnlyList<PortBulkActionOption> BuildOptions()
    {
        var translation = AppInfo.Translation?.SwitchDashBoard;
        return new[]
        {
            new PortBulkActionOption(true, translation?.PortsOn ?? "Turn on all"),
            new PortBulkActionOption(false, translation?.PortsOff ?? "Turn off all")
        };
    }

    public override string ToString() => DisplayName;
}
