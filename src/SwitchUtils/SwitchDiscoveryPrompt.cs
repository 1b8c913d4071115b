using System.Windows;
using ZalroRia.Controls;
using ZalroRia.SwitchUtils.Interfaces;
using ZalroRia.Telemetry;
using ZalroRia.Utils;

namespace ZalroRia.SwitchUtils;

/// <summary>Production <see cref="Interfaces.ISwitchDiscoveryPrompt"/> that shows the modal in a WPF host.</summary>
public sealed class SwitchDiscoveryPrompt : ISwitchDiscoveryPrompt
{
    private readonly ITelemetryService _telemetryService;

    public SwitchDiscoveryPrompt(ITelemetryService telemetryService)
    {
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
    }

    /// <summary>
    /// Shows the modal on the UI thread and awaits the user outcome (or cancellation).
    /// </summary>
    /// <param name="ips">Candidate addresses.</param>
    /// <param name="lastKnownIp">Optional preselect from <c>LastKnownSwitchIp</c>.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task<SwitchSelectionResult> SelectSwitchIpAsync(string[] ips, string? lastKnownIp, CancellationToken ct)
    {
        // Continuations run asynchronously so that completing from the UI close handler does not
        // resume the awaiting caller inline on the dispatcher thread.
        var tcs = new TaskCompletionSource<SwitchSelectionResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var ui = new SwitchSelectionControl(_telemetryService);
            ui.Initialize(ips, lastKnownIp);
            ui.CloseRequested += (_, outcome) => { tcs.TrySetResult(outcome); };
            PopupService.ShowPopupWindow(ui, null);
        });

        // Cancellation only ends the wait. The popup stays open, and a later close outcome is
        // ignored by TrySetResult.
        using var reg = ct.Register(() => { tcs.TrySetCanceled(); });
        return await tcs.Task;
    }
}
