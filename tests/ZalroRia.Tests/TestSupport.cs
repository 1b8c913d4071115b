using System.Net;
using System.Runtime.CompilerServices;
using ZalroRia.SwitchUtils;
using ZalroRia.Telemetry;
using ZalroRia.Utils;

namespace ZalroRia.Tests;

internal static class TestSupport
{
    /// <summary>Nothing is logged while the tests run.</summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Log.IsTesting = true;
        // The English texts beside the test binary, as the program loads them at start.
        Configuration.AppInfo.InitializeEssentials();
        Configuration.AppInfo.SetCurrentVersion();
    }
}

/// <summary>Answers every request with the response the test gives, and records the requests.</summary>
internal sealed class StubHandler : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, HttpResponseMessage> _respond;

    public StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) => _respond = respond;

    /// <summary>
    /// The lambda builds a new response for each request, so each call gets its own instance with
    /// the same status and body.
    /// </summary>
    public StubHandler(HttpStatusCode status, string body = "") : this(_ => new HttpResponseMessage(status) { Content = new StringContent(body) })
    {
    }

    /// <summary>
    /// Requests are kept in the order they were sent.
    /// </summary>
    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is captured as a string here, and is null when the request has no content.
        string? body = request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, body));
        return _respond(request);
    }
}

internal sealed class FakeConnectivity : INetworkConnectivityService
{
    public bool IsInternetAvailable { get; set; } = true;
    public event EventHandler<bool>? InternetAvailabilityChanged;
    public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// The property is set before the event fires, so handlers that read IsInternetAvailable see
    /// the new value.
    /// </summary>
    public void Raise(bool available) { IsInternetAvailable = available; InternetAvailabilityChanged?.Invoke(this, available); }
    public void Dispose() { }
}

internal sealed class FakePermission : ITelemetryPermissionService
{
    public bool Allowed { get; set; } = true;
    public bool IsTelemetryAllowed() => Allowed;
    public void SetTelemetryAllowed(bool isTelemetryAllowed) => Allowed = isTelemetryAllowed;
}

internal sealed class MemoryCredentialStore : ICredentialStore
{
    public Dictionary<string, string> Secrets { get; } = new();
    public bool Exists(string target) => Secrets.ContainsKey(target);
    /// <summary>
    /// Only the secret is kept; userName is ignored.
    /// </summary>
    public bool Save(string target, string userName, string secret) { Secrets[target] = secret; return true; }
    /// <summary>
    /// An unknown target yields null.
    /// </summary>
    public string Load(string target) => Secrets.TryGetValue(target, out var s) ? s : null!;
    public bool Remove(string target) { Secrets.Remove(target); return true; }
}

internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance gets its own new temporary folder.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("zalroria-tests-").FullName;
    /// <summary>
    /// An IOException during cleanup is ignored so that a file still in use does not fail the test;
    /// other exceptions propagate.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>Telemetry that creates no records, for classes that only report through it.</summary>
internal sealed class NoTelemetry : ITelemetryService
{
    public void Start() { }
    /// <summary>
    /// Always returns null, so code under test must tolerate a missing record.
    /// </summary>
    public TelemetryRecord CreateTelemetryRecord(TelemetryCategory category, string label, TelemetryProperties properties = null!, Exception exception = null!) => null!;
    public void SetTelemetryRecord(TelemetryRecord record, bool limitBypass = false) { }
    public void SendEventOrException(TelemetryRecord record, bool flush = false, bool limitBypass = false) { }
    public Task FlushAsync() => Task.CompletedTask;
    public Task SendExitTelemetryAsync(string closedWindowName) => Task.CompletedTask;
    public bool IsTelemetryAllowed() => false;
    public Task SetTelemetryAllowedAsync(bool isTelemetryAllowed) => Task.CompletedTask;
    public void SetCatchExceptionTelemetry(TelemetryCategory category, string label, Exception ex, string errorMessage = null!, bool includeStackTrace = false, bool limitBypass = false) { }
}

/// <summary>Reports at once on the calling thread.</summary>
internal sealed class SyncProgress(Action<double> report) : IProgress<double>
{
    /// <summary>
    /// Unlike Progress&lt;T&gt;, nothing is posted to a synchronization context, so values arrive
    /// before Report returns.
    /// </summary>
    public void Report(double value) => report(value);
}
