/*
 * Runs report generation on a background task, one run at a time, through an interlocked flag that
 * stays set until the worker itself exits, even after a timeout. GenerateAsync logs and records
 * telemetry at start and at each outcome, and raises StateChanged when the run starts and again
 * when cleanup releases the flag. Serial number lookup runs on one shared background task; each
 * caller waits up to its own timeout and gets null on failure. The factories build a generator
 * either with or without the Switch monitor, executor and token manager.
 */
using System;
using System.Diagnostics;
using System.Linq;
using ZalroRia.SwitchUtils;
using ZalroRia.Telemetry;
using ZalroRia.Telemetry.Service;
using ZalroRia.Utils;

namespace ZalroRia.Support;

/// <summary>
/// Runs report generation once per application instance, including any switch operations owned by the
/// report, so navigation cannot start a duplicate or lose completion cleanup.
/// </summary>
public sealed class SystemReportService : ISystemReportService
{
	private readonly System.Func<SystemReportRequest, System.Threading.CancellationToken, SystemReportResult> _generate;
	private readonly System.Func<string> _resolveSerialNumber;
	private System.Threading.Tasks.Task<string> _serialNumber;
	private readonly object _serialLock = new();
	private readonly System.TimeSpan _serialTimeout;
	private readonly System.TimeSpan _generationTimeout;
	private int _isRunning;
	private readonly ITelemetryService _telemetry;

	/// <summary>
	/// Fixes the production timeouts: 10 seconds to wait for a serial number and 3 minutes for
	/// report generation.
	/// </summary>
	private SystemReportService(ServerReportManager manager, ITelemetryService telemetry, SwitchMonitor monitor = null, ApiCommandExecutor executor = null, TokenManager tokens = null)
		: this(CreateGenerator(manager, monitor, executor, tokens), ServerReportManager.GetNvrSerialNumber, System.TimeSpan.FromSeconds(10), System.TimeSpan.FromMinutes(3), telemetry)
	{
		// The chained constructor accepts null telemetry, so this check is what makes telemetry
		// required for the public factories.
		System.ArgumentNullException.ThrowIfNull(telemetry);
	}

	/// <summary>Create the service for a standalone application session.</summary>
	public static SystemReportService Standalone(ServerReportManager manager, ITelemetryService telemetry) => new(manager, telemetry);

	/// <summary>Create the service for a logged-in Switch session.</summary>
	public static SystemReportService WithSwitch(ServerReportManager manager, SwitchMonitor monitor, ApiCommandExecutor executor, TokenManager tokens, ITelemetryService telemetry)
	{
		System.ArgumentNullException.ThrowIfNull(monitor);
		System.ArgumentNullException.ThrowIfNull(executor);
		System.ArgumentNullException.ThrowIfNull(tokens);
		return new SystemReportService(manager, telemetry, monitor, executor, tokens);
	}

	/// <summary>
	/// Adapts a generator that returns only a string by wrapping it in a SystemReportResult with
	/// false as its second value.
	/// </summary>
	internal SystemReportService(
		System.Func<SystemReportRequest, System.Threading.CancellationToken, string> generate,
		System.Func<string> resolveSerialNumber,
		System.TimeSpan serialTimeout,
		System.TimeSpan generationTimeout,
		ITelemetryService telemetry = null)
		: this((request, token) => new SystemReportResult(generate(request, token), false), resolveSerialNumber, serialTimeout, generationTimeout, telemetry)
	{
		// The wrapping lambda is never null, so the inner constructor cannot catch a null
		// generate; this check does.
		System.ArgumentNullException.ThrowIfNull(generate);
	}

	internal SystemReportService(
		System.Func<SystemReportRequest, System.Threading.CancellationToken, SystemReportResult> generate,
		System.Func<string> resolveSerialNumber,
		System.TimeSpan serialTimeout,
		System.TimeSpan generationTimeout,
		ITelemetryService telemetry = null)
	{
		_generate = generate ?? throw new System.ArgumentNullException(nameof(generate));
		_resolveSerialNumber = resolveSerialNumber ?? throw new System.ArgumentNullException(nameof(resolveSerialNumber));
		_serialTimeout = serialTimeout;
		_generationTimeout = generationTimeout;
		_telemetry = telemetry;
	}

	/// <summary>Whether report work currently owns the one-run reservation, including timeout cleanup.</summary>
	public bool IsRunning => System.Threading.Volatile.Read(ref _isRunning) != 0;

	/// <summary>Raised when availability of generation or serial lookup changes.</summary>
	public event System.EventHandler StateChanged;

	/// <summary>Start one asynchronous serial lookup and share the result with all callers.</summary>
	public async System.Threading.Tasks.Task<string> ResolveSerialNumberAsync()
	{
		System.Threading.Tasks.Task<string> serial;
		lock (_serialLock)
		{
			// A new lookup starts only when none exists or the last one finished with a null or
			// blank result; a pending task is shared. Example: two calls during a lookup both
			// await the same task, and if it returns an empty string the next call starts a fresh
			// one.
			if (_serialNumber == null || (_serialNumber.IsCompletedSuccessfully && string.IsNullOrWhiteSpace(_serialNumber.Result)))
			{
				_serialNumber = System.Threading.Tasks.Task.Run(ResolveSerialNumber);
			}

			serial = _serialNumber;
		}

		try
		{
			// The timeout only stops this caller waiting; the shared lookup keeps running and a
			// later call can still receive its result. The TimeoutException is caught below and
			// turned into null.
			return await serial.WaitAsync(_serialTimeout);
		}
		catch (System.Exception exception)
		{
			Log.Warn($"SupportPage: Could not resolve the report serial number: {exception.Message}");
			return null;
		}
	}

	private string ResolveSerialNumber()
	{
		try
		{
			// Exceptions become null so the shared task never faults, and a null result lets the
			// next ResolveSerialNumberAsync call retry.
			return _resolveSerialNumber();
		}
		catch (System.Exception exception)
		{
			Log.Warn($"SupportPage: Serial number lookup failed: {exception.Message}");
			return null;
		}
	}

	/// <summary>Generate one report and retain ownership until the worker itself finishes.</summary>
	public async System.Threading.Tasks.Task<SystemReportResult> GenerateAsync(SystemReportRequest request)
	{
		System.ArgumentNullException.ThrowIfNull(request);

		// Atomically takes the one-run reservation; a concurrent second call sees 1 and throws
		// without touching the running report.
		if (System.Threading.Interlocked.CompareExchange(ref _isRunning, 1, 0) != 0)
		{
			throw new System.InvalidOperationException("A server report is already running.");
		}

		var timeout = new System.Threading.CancellationTokenSource(_generationTimeout);
		var elapsed = Stopwatch.StartNew();
		var timedOut = false;
		System.Threading.Tasks.Task<SystemReportResult> worker = null;

		try
		{
			Log.Info($"SystemReport: Generation started; switch logs requested: {request.IncludeSwitchLogs}.");
			Track("SystemReportStarted", request, elapsed);
			StateChanged?.Invoke(this, System.EventArgs.Empty);

			// The token goes to the generator so it can stop at the timeout, and to Task.Run so a
			// token already cancelled prevents the work from starting.
			worker = System.Threading.Tasks.Task.Run(() => _generate(request, timeout.Token), timeout.Token);
			SystemReportResult result;
			try
			{
				// WaitAsync throws when the timeout fires even if the worker is still running; the
				// worker keeps going and CompleteAsync waits for it.
				result = await worker.WaitAsync(timeout.Token);
			}
			catch (System.OperationCanceledException) when (worker.IsCompletedSuccessfully)
			{
				// The operation finished at the timeout boundary; preserve its result.
				result = worker.Result;
			}
			Log.Info($"SystemReport: Generation completed in {elapsed.Elapsed.TotalSeconds:F1} seconds.");
			if (request.IncludeSwitchLogs && !result.SwitchLogsIncluded)
			{
				Log.Warn("SystemReport: Report created without the requested switch logs.");
			}
			Track("SystemReportCompleted", request, elapsed, result: result);
			return result;
		}
		catch (System.OperationCanceledException) when (timeout.IsCancellationRequested)
		{
			timedOut = true;
			Log.Warn("SystemReport: Generation timed out; ownership is retained until the worker exits.");
			Track("SystemReportTimedOut", request, elapsed);
			throw;
		}
		catch (System.UnauthorizedAccessException exception)
		{
			Log.Error("SystemReport: Generation failed because access was denied.");
			Track("SystemReportFailed", request, elapsed, exception: exception);
			throw;
		}
		catch (System.Exception exception)
		{
			Log.Error($"SystemReport: Generation failed.\n{exception}");
			Track("SystemReportFailed", request, elapsed, exception: exception);
			throw;
		}
		finally
		{
			// Not awaited. When the worker has already finished, CompleteAsync runs to its end
			// synchronously, so the flag clears before this method returns; after a timeout it
			// clears later, when the worker exits.
			CompleteAsync(worker, timeout, timedOut);
		}
	}

	/// <summary>
	/// Does nothing without telemetry, and catches its own failures so telemetry never changes the
	/// outcome of generation.
	/// </summary>
	private void Track(string label, SystemReportRequest request, System.Diagnostics.Stopwatch elapsed, SystemReportResult result = null, System.Exception exception = null)
	{
		if (_telemetry == null)
		{
			return;
		}

		var properties = new TelemetryProperties
		{
			{ TelemetryProperty.SwitchLogsRequested, request.IncludeSwitchLogs.ToString() },
			{ TelemetryProperty.SystemReportDurationSeconds, elapsed.Elapsed.TotalSeconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) }
		};
		if (result != null)
		{
			properties.Add(TelemetryProperty.SwitchLogsIncluded, result.SwitchLogsIncluded.ToString());
		}
		if (exception != null)
		{
			properties.Add(TelemetryProperty.CrashType, exception.GetType().FullName);
			properties.Add(TelemetryProperty.StackTrace, SanitizedStackTrace(exception));
		}

		try
		{
			var record = _telemetry.CreateTelemetryRecord(TelemetryCategory.SystemReport, label, properties);
			if (record != null)
			{
				_telemetry.SetTelemetryRecord(record);
			}
		}
		catch (System.Exception telemetryException)
		{
			Log.Warn($"SystemReport: Could not record telemetry for {label} ({telemetryException.GetType().Name}).");
		}
	}

	private static string SanitizedStackTrace(System.Exception exception)
	{
		// Keeps at most 30 non-empty lines before sanitizing, bounding the size of the telemetry
		// property.
		var lines = (exception.StackTrace ?? string.Empty).Split(["\r\n", "\n"], System.StringSplitOptions.RemoveEmptyEntries).Take(MaxTelemetryStackLines);
		return TelemetrySanitizer.Sanitize(string.Join("\n", lines));
	}

	private const int MaxTelemetryStackLines = 30;

	/// <summary>
	/// Failures after a timeout are logged here because GenerateAsync had already returned;
	/// otherwise they were logged there and are not repeated.
	/// </summary>
	private async System.Threading.Tasks.Task CompleteAsync(System.Threading.Tasks.Task worker, System.Threading.CancellationTokenSource timeout, bool timedOut)
	{
		try
		{
			if (worker != null)
			{
				await worker.ConfigureAwait(false);
			}
		}
		catch (System.OperationCanceledException)
		{
			// Cancellation cleanup is intentionally silent.
		}
		catch (System.Exception exception)
		{
			if (timedOut)
			{
				Log.Error($"SystemReport: Worker failed after timeout.\n{exception}");
			}
		}
		finally
		{
			timeout.Dispose();
			// The reservation is released only after the token source is disposed, and
			// StateChanged is raised afterwards so listeners see IsRunning as false.
			System.Threading.Interlocked.Exchange(ref _isRunning, 0);
			if (timedOut)
			{
				Log.Info("SystemReport: Worker exited after timeout; report generation is available again.");
			}
			StateChanged?.Invoke(this, System.EventArgs.Empty);
		}
	}

	/// <summary>
	/// For a standalone session monitor, executor and tokens are null and are passed to
	/// GenerateReport as such.
	/// </summary>
	private static System.Func<SystemReportRequest, System.Threading.CancellationToken, SystemReportResult> CreateGenerator(ServerReportManager manager, SwitchMonitor monitor, ApiCommandExecutor executor, TokenManager tokens)
	{
		System.ArgumentNullException.ThrowIfNull(manager);
		return (request, cancellationToken) => manager.GenerateReport(request, monitor, executor, tokens, cancellationToken);
	}
}
