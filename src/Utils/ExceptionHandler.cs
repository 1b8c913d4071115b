using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.Telemetry;

namespace ZalroRia.Utils;

/// <summary>
/// Represents a service for handling application exceptions and sending telemetry reports.
/// </summary>
public class ExceptionHandler
{
    private readonly ITelemetryService _telemetryService;
    private readonly Translations translation = AppInfo.Translation;

    // Recoverable, environment-induced COMExceptions from the WPF render pipeline that are not
    // actionable application bugs. Observed in the field (#517) when a remote-desktop / VM / DWM
    // session disables desktop composition or the render thread fails. Sending them to telemetry
    // turned a recoverable environment hiccup into app shutdown; instead they are suppressed from
    // the crash flow while staying visible in the local log.
    //   0x80263001 DWM_E_COMPOSITIONDISABLED - DWM desktop composition is disabled
    //   0x88980406 UCEERR_RENDERTHREADFAILURE - render thread failed (driver reset / topology change)
    private static readonly IReadOnlyDictionary<int, (string Tag, string Reason)> BenignEnvironmentalErrors =
        new Dictionary<int, (string Tag, string Reason)>
        {
            // unchecked is needed because these HResults exceed int.MaxValue as unsigned literals.
            [unchecked((int)0x80263001)] = ("DwmCompositionDisabled", "DWM desktop composition is disabled (e.g. RDP/VM/policy)"),
            [unchecked((int)0x88980406)] = ("RenderThreadFailure", "WPF render thread failed (e.g. graphics driver reset or display/session change)"),
        };

    // A recovering condition (display/session change) tends to re-fire the same HResult many
    // times before it settles. Log the first occurrence as a warning and downgrade the repeats to
    // debug messages so the diagnostic log does not flood.
    private readonly HashSet<int> _reportedBenignHResults = new();

    public ExceptionHandler(ITelemetryService telemetryService)
    {
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
    }

    /// <summary>
    /// Initializes the exception handler. This method is called once during startup.
    /// </summary>
    public void Initialize()
    {
        // Capture Dispatcher-level exceptions
        Application.Current.DispatcherUnhandledException += async (s, e) => await DispatcherException(s, e);

        // Capture non-managed / unhandled domain exceptions
        AppDomain.CurrentDomain.UnhandledException += DomainException;

        // Unobserved exceptions fire when the faulted task is gc'd, which can be far away from the
        // call site; the telemetry label stays generic so the recovered event is a single signal.
        TaskScheduler.UnobservedTaskException += async (s, e) => await TaskScheduler_UnobservedTaskException(s, e);
    }

    /// <summary>
    /// Handles exceptions thrown on the Dispatcher thread.
    /// </summary>
    private async Task DispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Set first, before any await; everything the dispatcher raises is swallowed, benign or
        // not.
        e.Handled = true;

        if (TryHandleBenignEnvironmentalException(e.Exception))
            return;

        await HandleExceptionAsync("Dispatcher Exception", e.Exception);
    }

    /// <summary>
    /// Handles exceptions thrown on non-managed or domain-level threads.
    /// </summary>
    private void DomainException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
        {
            // Blocks synchronously so telemetry flushes before a terminating process exits.
            HandleExceptionAsync("Domain Exception", exception).GetAwaiter().GetResult();

            if (e.IsTerminating)
            {
                Log.Fatal("An unexpected error occurred. Application is terminating.");
                ShowExceptionDialog("An unexpected error occurred. Application is terminating.", exception);
            }
        }
        else
        {
            Log.Error("Unhandled exception occurred, but ExceptionObject is not an Exception.");
        }
    }

    /// <summary>
    /// Handles exceptions that are not observed on any task.
    /// </summary>
    private async Task TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Must happen before any await so the exception never escalates at finalization.
        e.SetObserved(); // Mark the exception as observed to avoid the `finalization thread` termination

        // Ignore SocketException with OperationAborted
        if (e.Exception.InnerException is SocketException { SocketErrorCode: SocketError.OperationAborted })
            return;

        // Label this as the recovered-unobserved event so triage does not conflate the recovered
        // task exception with the separate rediscovery/failover bugs. Its systemException tag is
        // likewise preserved only to stay aligned with the original signal (#506).
        await HandleExceptionAsync("Unobserved Task Exception", e.Exception, "UnobservedTaskException");
    }

    /// <summary>
    /// Routes benign environmental COMExceptions through a low-signal path and flags the exception
    /// as handled so the dispatcher does not treat it as a crash. Returns false for any exception
    /// that is not one of the known benign environmental HResults, leaving normal handling intact.
    /// </summary>
    internal bool TryHandleBenignEnvironmentalException(Exception exception)
    {
        if (!TryGetBenignEnvironmentalError(exception, out var error))
            return false;

        ReportBenignEnvironmentalError(exception, error);
        return true;
    }

    private static bool TryGetBenignEnvironmentalError(Exception exception, out (string Tag, string Reason) error)
    {
        if (exception is COMException com && BenignEnvironmentalErrors.TryGetValue(com.HResult, out error))
            return true;

        error = default;
        return false;
    }

    private void ReportBenignEnvironmentalError(Exception exception, (string Tag, string Reason) error)
    {
        int hResult = exception.HResult;

        // HashSet.Add returns false on repeats, so only the first occurrence of each HResult is
        // warned about and reported.
        if (!_reportedBenignHResults.Add(hResult))
        {
            // Recurrences are still treated as handled but stay out of the warning log and
            // telemetry.
            Log.Debug($"Suppressed repeat benign environmental COMException (0x{hResult:X8}: {error.Tag}).");
            return;
        }

        Log.Warn($"Suppressed benign environmental COMException (0x{hResult:X8}) from WPF: {error.Reason}. " +
                 "The app recovers on the next render/composition pass.");

        // Send telemetry as a recovered internal event, not a crash: this avoids launching the SDK's
        // Unity crash UI and shutting the app down in the field. If telemetry is disabled there is
        // intentionally nothing to report and no safe automatic recovery beyond the warning above.
        try
        {
            // Passes includeStackTrace and limitBypass as false so this reports as recovered, not as a
            // crash.
            if (_telemetryService.IsTelemetryAllowed())
                _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.App, error.Tag, exception, error.Reason, includeStackTrace: false, limitBypass: false);
        }
        catch (Exception telemetryEx)
        {
            Log.Error($"Failed to send benign environmental telemetry: {telemetryEx.Message}");
        }
    }

    /// <summary>
    /// Handles and logs exceptions, sending telemetry if applicable.
    /// Gracefully accounts for exceptions occuring before the Telemetry service is instantiated.
    /// </summary>
    /// <param name="errorMessage">A descriptive message about the error.</param>
    /// <param name="exception">The exception to process.</param>
    private async Task HandleExceptionAsync(string errorMessage, Exception exception, string telemetryLabel = "Unhandled Exception")
    {
        // Lets the method tolerate a null exception without throwing from inside a crash handler.
        if (exception == null) return;

        try
        {
            string errString = exception.ToString();

            Log.Fatal($"Type: {exception.GetType()} - {errorMessage}: {exception?.Message}\nStack Trace:\n{errString}");

            if (_telemetryService.IsTelemetryAllowed())
            {
                _telemetryService.SetCatchExceptionTelemetry(TelemetryCategory.App, telemetryLabel, exception, errorMessage);
                // Flushed here because the process may terminate right after this handler returns.
                await _telemetryService.FlushAsync(); // Ensure telemetry is flushed before potential termination
            }
        }
        catch (Exception telemetryEx)
        {
            // If an exception occurs here, we cannot send telemetry
            Log.Error($"Failed to send telemetry for exception: {telemetryEx.Message}");
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Displays an error dialog for exceptions, if appropriate for the build configuration.
    /// </summary>
    private void ShowExceptionDialog(string errorMessage, Exception exception)
    {
        UIManager.MessageBox(
            $"{errorMessage}\n\nDetails:\n{exception?.Message}",
            translation.Common.Error,
            MessageBoxButton.OK,
            CustomMessageBoxWindow.MessageBoxIcon.Error,
            false, false, false
        );
    }
}
