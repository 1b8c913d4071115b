/*
 * Performs login, reboot and logout against the switch by building API commands from the monitor's
 * current IP and protocol and running them through the shared executor. Login stores a returned
 * token in the token manager and reports the authentication state to the monitor. Reboot needs
 * that stored token and marks the monitor as rebooting on success. Exceptions raised during the
 * command work are logged and turned into a failure value instead of being thrown.
 */
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using ZalroRia.DataModels;
using ZalroRia.SwitchUtils.ApiCommands;
using Log = ZalroRia.Utils.Log;

namespace ZalroRia.SwitchUtils
{
    public class SwitchAuthenticator
    {
        private readonly SwitchMonitor _switchMonitor;
        private readonly TokenManager _tokenManager;
        private readonly ApiCommandExecutor _apiCommandExecutor;

        public SwitchAuthenticator(
            SwitchMonitor switchMonitor,
            TokenManager tokenManager,
            ApiCommandExecutor apiCommandExecutor)
        {
            _switchMonitor = switchMonitor ?? throw new ArgumentNullException(nameof(switchMonitor));
            _tokenManager = tokenManager ?? throw new ArgumentNullException(nameof(tokenManager));
            _apiCommandExecutor = apiCommandExecutor ?? throw new ArgumentNullException(nameof(apiCommandExecutor));
        }

        public async Task<(bool IsSuccess, bool IsLocked, int LockTimeRemaining)> AuthenticateAsync(
            string username,
            SecureString password,
            CancellationToken cancellationToken)
        {
            try
            {
                AuthenticateCommand authCommand = new AuthenticateCommand(
                    _switchMonitor.GetIpAddress(),
                    _switchMonitor.GetProtocol(),
                    username,
                    password);

                AuthenticationResult authResult = await _apiCommandExecutor.ExecuteCommandAsync(
                    authCommand,
                    cancellationToken);

                // A null result is treated like a thrown error: a failure with no lock
                // information.
                if (authResult == null)
                {
                    _switchMonitor.SetAuthenticationState(false);
                    return (false, false, 0);
                }

                // A success with an empty token still marks the monitor as authenticated, but
                // stores nothing and leaves any previously stored token in place.
                if (authResult.IsSuccess && !string.IsNullOrEmpty(authResult.AuthToken))
                {
                    _tokenManager.StoreToken(authResult.AuthToken);
                }

                // This is set for every non-null result, including lockouts, so a locked response
                // leaves the monitor unauthenticated.
                _switchMonitor.SetAuthenticationState(authResult.IsSuccess);
                return (authResult.IsSuccess, authResult.IsLocked, authResult.LockTimeRemaining);
            }
            catch (Exception ex)
            {
                // The full exception, including its stack trace, goes to the log, while the caller
                // sees only a plain failure.
                Log.Error($"Switch authentication failed. Ip={_switchMonitor.GetIpAddress()}, Exception={ex}");
                _switchMonitor.SetAuthenticationState(false);
                return (false, false, 0);
            }
        }

        public async Task<bool> RebootAsync(CancellationToken cancellationToken)
        {
            string switchIp = _switchMonitor.GetIpAddress();

            try
            {
                string token = _tokenManager.GetTokenAsStringTransient();
                // Without a token the command is not sent and the monitor's state is left
                // unchanged.
                if (string.IsNullOrEmpty(token))
                {
                    Log.Debug($"Reboot attempted but token is missing. Ip={switchIp}.");
                    return false;
                }

                RebootCommand rebootCommand = new RebootCommand(
                    switchIp,
                    _switchMonitor.GetProtocol(),
                    token);

                bool rebootResult = await _apiCommandExecutor.ExecuteCommandAsync(
                    rebootCommand,
                    cancellationToken);

                // StartReboot runs only after the switch accepted the command; a false result
                // leaves the monitor as it was.
                if (rebootResult)
                {
                    _switchMonitor.StartReboot();
                    Log.Debug($"Reboot command succeeded, switch is now marked as rebooting. Ip={switchIp}.");
                }

                return rebootResult;
            }
            catch (Exception ex)
            {
                Log.Error($"Switch reboot command failed. Ip={switchIp}, Exception={ex}");
                return false;
            }
        }

        public async Task<bool> LogoutAsync(string token, CancellationToken cancellationToken)
        {
            try
            {
                // An empty token means there is nothing to log out, so the call succeeds without
                // contacting the switch.
                if (string.IsNullOrEmpty(token))
                {
                    return true;
                }

                LogoutCommand logoutCommand = new LogoutCommand(
                    _switchMonitor.GetIpAddress(),
                    _switchMonitor.GetProtocol(),
                    token);

                // The token manager is not touched here, whatever the result.
                return await _apiCommandExecutor.ExecuteCommandAsync(
                    logoutCommand,
                    cancellationToken);
            }
            catch (Exception ex)
            {
                Log.Error($"Switch logout failed. Ip={_switchMonitor.GetIpAddress()}, Exception={ex}");
                return false;
            }
        }
    }
}
