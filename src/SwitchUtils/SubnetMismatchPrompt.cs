using System;
using System.Threading;
using System.Threading.Tasks;
using ZalroRia.Controls;
using ZalroRia.SwitchUtils.Interfaces;
using ZalroRia.Utils;

namespace ZalroRia.SwitchUtils
{
    /// <summary>
    /// Implementation of <see cref="ISubnetMismatchPrompt"/> that opens
    /// <see cref="DifferentSubnetHelpControl"/> in a popup window and completes
    /// when the control raises CloseRequested or the call token is cancelled.
    /// </summary>
    public sealed class SubnetMismatchPrompt : ISubnetMismatchPrompt
    {
        public async Task ShowAsync(string localIp, string mask, string switchIp, CancellationToken ct)
        {
            // Continuations run asynchronously so the awaiting code does not resume inline inside
            // the CloseRequested handler on the UI thread.
            var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

            // The control must be created and shown on the WPF dispatcher thread.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var control = new DifferentSubnetHelpControl(localIp, mask, switchIp);
                control.CloseRequested += (_, _) => tcs.TrySetResult(null);
                PopupService.ShowPopupWindow(control);
            });

            // Cancellation only ends the wait, and the await then throws TaskCanceledException.
            using (ct.Register(() => tcs.TrySetCanceled()))
            {
                await tcs.Task;
            }
        }
    }
}
