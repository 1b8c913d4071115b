/*
 * Immutable outcome of a login attempt: a success flag, a lockout flag with the remaining lock
 * time as an int, and the token, all fixed at construction.
 */
namespace ZalroRia.SwitchUtils
{
    public class AuthenticationResult
    {
        public AuthenticationResult(bool isSuccess, bool isLocked, int lockTimeRemaining, string authToken)
        {
            IsSuccess = isSuccess;
            IsLocked = isLocked;
            LockTimeRemaining = lockTimeRemaining;
            AuthToken = authToken;
        }

        public bool IsSuccess { get; }
        public bool IsLocked { get; }
        public int LockTimeRemaining { get; }
        public string AuthToken { get; }
    }
}
