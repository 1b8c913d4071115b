using ZalroRia.Telemetry;
using ZalroRia.Utils;

namespace ZalroRia.SwitchUtils;

/// <summary>Clears switch authentication state and persisted token (UI/setup callable).</summary>
/// <remarks>
/// Clears local credentials and tells the switch server to invalidate its session
/// token (telemetry labels <c>UserLogout</c>, <c>ServerLogoutSuccess</c>, <c>ServerLogoutFailed</c>).
/// </remarks>
public sealed class SwitchLogoutService : ISwitchLogoutService
{
    private SwitchMonitor _monitor;
    private TokenManager _tokens;
    private SwitchAuthenticator _authenticator;
    private ITelemetryService _telemetry;

    public SwitchLogoutService(
        SwitchMonitor monitor,
        TokenManager tokens,
        SwitchAuthenticator authenticator,
        ITelemetryService telemetry)
    {
        _monitor = monitor;
        _tokens = tokens;
        _authenticator = authenticator;
        _telemetry = telemetry;
    }

    /// <summary>True when a live session or saved token exists.</summary>
    public bool CanLogout =>
        _monitor.IsAuthenticated ||
        _tokens.HasPersistedToken() ||
        _tokens.HasTransientToken();

    private void Track(string label)
    {
        try
        {
            _telemetry.SendEventOrException(
                _telemetry.CreateTelemetryRecord(TelemetryCategory.SwitchLogin, label));
        }
        catch (Exception ex)
        {
            Log.Warn($"Switch logout diagnostics failed ({ex.GetType().Name}).");
        }
    }

    /// <summary>Logs out synchronously (best-effort) from a UI click handler.</summary>
    /// <remarks>
    /// The persisted token is cleared locally while the server invalidation runs
    /// fire-and-forget with the cached token.
    /// </remarks>
    public bool Logout()
    {
        Track("UserLogout");
        // The token is read before the persisted copy is cleared, so the server revocation still
        // has a token to send.
        var token = _tokens.GetTokenAsStringTransient();
        // The revocation is not awaited, and its failures are only logged and tracked, so a click
        // never waits on the network.
        _ = InvalidateServerTokenAsync(token);
        var cleared = _tokens.ClearPersistedToken();
        if (!cleared)
        {
            Log.Warn("Credential Manager deletion failed; token may remain after logout.");
        }

        // The local state is reset even when credential deletion fails. The return value only
        // reports whether deletion succeeded.
        _monitor.SetAuthenticationState(false);
        _monitor.OnSwitchLoggedOut();
        return cleared;
    }

    /// <summary>Asks the switch to revoke its session token; never throws into the UI click handler.</summary>
    private async Task InvalidateServerTokenAsync(string? token)
    {
        var revoked = false;
        try
        {
            revoked = await _authenticator.LogoutAsync(token, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn($"Switch server logout failed ({ex.GetType().Name}).");
        }

        Track(revoked ? "ServerLogoutSuccess" : "ServerLogoutFailed");
    }

    public event EventHandler? StateChanged
    {
        // Subscribers to this one event receive both authentication and switch-state changes from
        // the monitor.
        add
        {
            _monitor.AuthenticationStateChanged += value;
            _monitor.SwitchStateChanged += value;
        }
        remove
        {
            _monitor.AuthenticationStateChanged -= value;
            _monitor.SwitchStateChanged -= value;
        }
    }
}

internal sealed class SwitchLoggedOutEventArgs : EventArgs;
