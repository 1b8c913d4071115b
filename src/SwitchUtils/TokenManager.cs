using ZalroRia.DataModels;
using System.Runtime.InteropServices;
using System.Security;

namespace ZalroRia.SwitchUtils
{
    /// <summary>
    /// Manages authentication tokens for Telvonex switches.
    /// Provides secure transient token storage in memory, with optional OS credential storage for
    /// devices that support persistent authentication, and methods for secure cleanup.
    /// </summary>
    public class TokenManager
    {
        private readonly ICredentialStore _credentialStore;

        /// <summary>
        /// Initializes a new instance of the <see cref="TokenManager"/> class.
        /// </summary>
        public TokenManager()
            : this(new WindowsCredentialStore())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TokenManager"/> class using the specified credential store.
        /// </summary>
        /// <param name="credentialStore">
        /// The credential store to use for optional persistent token storage.
        /// </param>
        public TokenManager(ICredentialStore credentialStore)
        {
            // The store is required because every persisted-token method calls it without a null
            // check.
            _credentialStore = credentialStore ?? throw new System.ArgumentNullException(nameof(credentialStore));
        }
        /// <summary>
        /// Guards _secureToken so that replacing, disposing and reading never overlap across
        /// threads.
        /// </summary>
        private readonly object _lock = new object();

        // Windows credential target name used to store the switch token.
        internal const string TokenKey = "ZalroRia\\token";

        // Stored as SecureString to keep the token encrypted in memory.
        private SecureString? _secureToken;

        /// <summary>
        /// Stores a new authentication token in secure memory.
        /// </summary>
        /// <param name="token">The authentication token to store.</param>
        /// <exception cref="System.ArgumentNullException">Thrown if token is null, empty, or whitespace.</exception>
        public void StoreToken(string token)
        {
            // Blank tokens are rejected so HasTransientToken can treat any stored token as usable.
            if (string.IsNullOrWhiteSpace(token))
                throw new System.ArgumentNullException(nameof(token));

            // Convert string token to SecureString for better memory protection
            var secureToken = new SecureString();
            foreach (char c in token)
            {
                secureToken.AppendChar(c);
            }
            // Sealing the token before publishing it means readers never see a SecureString that
            // is still being filled.
            secureToken.MakeReadOnly();

            lock (_lock)
            {
                // The previous token is disposed under the lock so that no two tokens are held at
                // once.
                _secureToken?.Dispose();
                _secureToken = secureToken;
            }
        }

        /// <summary>
        /// Retrieves the stored authentication token from secure memory.
        /// </summary>
        /// <returns>
        /// The stored <see cref="SecureString"/> if a token is available; otherwise, <c>null</c>.
        /// </returns>
        public SecureString? GetToken()
        {
            lock (_lock)
            {
                // The same instance is returned, so a later StoreToken or ClearToken disposes it
                // under the caller.
                return _secureToken;
            }
        }

        /// <summary>
        /// Clears the stored transient token from memory and securely cleans up its references.
        /// </summary>
        public void ClearToken()
        {
            lock (_lock)
            {
                _secureToken?.Dispose();
                _secureToken = null;
            }
        }

        /// <summary>
        /// Retrieves the stored authentication token as a native string.
        /// </summary>
        /// <returns>
        /// The token as a <see cref="string"/> if available; otherwise, <c>null</c>.
        /// </returns>
        /// <remarks>
        /// The returned string is not pinned and may remain in memory after use.
        /// Sensitive data should not be logged or exposed, and callers are responsible
        /// for minimizing the lifetime and visibility of the returned value.
        /// </remarks>
        public string? GetTokenAsStringTransient()
        {
            lock (_lock)
            {
                if (_secureToken == null)
                    return null;

                // Starts at zero so the finally block stays safe if marshalling throws before
                // allocating.
                var unmanagedPointer = System.IntPtr.Zero;
                try
                {
                    unmanagedPointer = Marshal.SecureStringToGlobalAllocUnicode(_secureToken);
                    return Marshal.PtrToStringUni(unmanagedPointer);
                }
                finally
                {
                    // Wipes the unmanaged copy; the managed string returned is still an uncleared
                    // copy.
                    Marshal.ZeroFreeGlobalAllocUnicode(unmanagedPointer);
                }
            }
        }

        /// <summary>
        /// Determines whether a transient token is currently stored in memory.
        /// </summary>
        /// <returns>True if a transient token exists; otherwise, false.</returns>
        public bool HasTransientToken()
        {
            lock (_lock)
            {
                // An empty token counts as absent, although StoreToken never accepts one.
                return _secureToken != null && _secureToken.Length > 0;
            }
        }

        /// <summary>
        /// Determines whether a token has been persisted via the operating system's credential store.
        /// </summary>
        /// <returns>True if a persisted token exists; otherwise, false.</returns>
        public bool HasPersistedToken() =>
            _credentialStore.Exists(TokenKey);

        /// <summary>
        /// Persists the current transient token through the operating system's secure credential store.
        /// The token remains available in memory for the current application session.
        /// </summary>
        /// <returns>True when the token is persisted successfully; otherwise, false.</returns>
        public bool PersistToken()
        {
            // Returns false when the recorder model does not support persistent switch login,
            // leaving the in-memory token unchanged.
            if (!DataModels.NvrModel.SupportsPersistentSwitchLogin)
                return false;

            var token = GetTokenAsStringTransient();
            if (string.IsNullOrEmpty(token))
                return false;

            // The user name is fixed because only the target name is used to look the credential
            // up.
            return _credentialStore.Save(TokenKey, "token", token);
        }

        /// <summary>
        /// Loads a previously persisted token from the operating system's secure credential store into memory.
        /// </summary>
        /// <returns>True when a persisted token was loaded; otherwise, false.</returns>
        public bool LoadPersistedToken()
        {
            var token = _credentialStore.Load(TokenKey);
            // A missing or empty stored credential comes back as null, so the token in memory is
            // left unchanged.
            if (token == null)
                return false;

            StoreToken(token);
            return true;
        }

        /// <summary>
        /// Deletes the persisted token from the operating system's secure credential store and clears the transient token.
        /// </summary>
        /// <returns>True when no persisted token remains; otherwise, false.</returns>
        public bool ClearPersistedToken()
        {
            // Memory is cleared first, so the in-memory token is gone even when Remove fails.
            ClearToken();
            return _credentialStore.Remove(TokenKey);
        }

        /// <summary>
        /// Clears and removes the persisted token only while the supplied token still matches the transient token.
        /// If another session authenticated while cleanup was in progress, the newly stored credential is left alone.
        /// </summary>
        /// <param name="expectedToken">The token captured when cleanup started.</param>
        /// <param name="tokenChanged">True when a newer token replaced the token captured for cleanup.</param>
        /// <returns>
        /// <para>True when the expected token's persisted credential was removed, or a newer token changed it first.</para>
        /// <para>False when removal failed without another session replacing the credential.</para>
        /// </returns>
        public bool ClearPersistedTokenIfCurrent(string? expectedToken, out bool tokenChanged)
        {
            lock (_lock)
            {
                // The lock is re-entrant, so calling GetTokenAsStringTransient inside it cannot
                // deadlock; comparison is ordinal.
                tokenChanged = !string.Equals(GetTokenAsStringTransient(), expectedToken, System.StringComparison.Ordinal);
                // A newer login replaced the token, so its credential is kept and the call reports
                // success.
                if (tokenChanged)
                    return true;

                // The token is cleared inline under the same lock, so no other login can slip in
                // before removal.
                _secureToken?.Dispose();
                _secureToken = null;
                return _credentialStore.Remove(TokenKey);
            }
        }

        /// <summary>
        /// Deletes only the persisted token without clearing the transient token from memory.
        /// </summary>
        /// <returns>True when no persisted token remains; otherwise, false.</returns>
        public bool RemovePersistedTokenOnly()
        {
            // The in-memory token stays, so the current session remains logged in.
            return _credentialStore.Remove(TokenKey);
        }
    }
}
