/*
 * Stores, reads, checks and deletes one secret per target name in the Windows Credential Manager
 * through advapi32 P/Invoke. Secrets are written as UTF-8 bytes in a generic credential persisted
 * for the local machine, and read back the same way. Every native buffer that CredRead returns is
 * released with CredFree. Managed and unmanaged copies of the secret are zeroed after use. Read
 * failures other than not-found are logged and reported as absent, so callers cannot tell them
 * apart from an empty store.
 */
using ZalroRia.Utils;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.InteropServices.ComTypes;

namespace ZalroRia.SwitchUtils
{
    public class WindowsCredentialStore : ICredentialStore
    {
        private const uint CredTypeGeneric = 1;
        /// <summary>
        /// 1168 is the Win32 ERROR_NOT_FOUND code, which CredRead and CredDelete report when no
        /// credential has the target name.
        /// </summary>
        private const uint ErrorNotFound = 1168;
        /// <summary>
        /// Local-machine persistence keeps the credential across logon sessions for this user on
        /// this machine.
        /// </summary>
        private const uint CredPersistLocalMachine = 2;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code after a false return.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite([In] ref Credential userCredential, [In] uint flags);

        /// <summary>
        /// On success, credentialPtr points to a native CREDENTIAL block that must be released with
        /// CredFree.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, uint type, uint reservedFlag, out IntPtr credentialPtr);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, uint type, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredFree")]
        private static extern void CredFree([In] IntPtr credential);

        /// <summary>
        /// Mirrors the native CREDENTIALW layout field by field and in order; reordering or
        /// retyping a field would misalign every later field during marshaling. CharSet.Unicode
        /// makes the strings marshal as UTF-16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            public uint Flags;
            public uint Type;
            public string TargetName;
            public string Comment;
            public FILETIME LastWritten;
            public uint CredentialBlobSize;
            /// <summary>
            /// Points at the secret bytes; CredentialBlobSize counts bytes, not characters.
            /// </summary>
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        /// <summary>
        /// Reads the credential only to learn that it exists, then frees the native copy at once.
        /// Returns false both when nothing is stored and when the read fails for another reason.
        /// </summary>
        public bool Exists(string target)
        {
            if (!TryRead(target, out IntPtr credentialPtr))
                return false;

            CredFree(credentialPtr);
            return true;
        }

        public bool Save(string target, string userName, string secret)
        {
            // A 40-character ASCII token becomes 40 bytes; each non-ASCII character takes two to
            // four bytes.
            var secretBytes = Encoding.UTF8.GetBytes(secret);
            var credentialBlob = IntPtr.Zero;

            try
            {
                // The native API needs the secret in unmanaged memory, so the bytes are copied
                // into an HGlobal buffer of exactly their length.
                credentialBlob = Marshal.AllocHGlobal(secretBytes.Length);
                Marshal.Copy(secretBytes, 0, credentialBlob, secretBytes.Length);

                // Flags, Comment, attributes and alias keep default values; writing a target that
                // already exists overwrites it.
                var credential = new Credential
                {
                    Type = CredTypeGeneric,
                    TargetName = target,
                    UserName = userName,
                    CredentialBlob = credentialBlob,
                    CredentialBlobSize = (uint)secretBytes.Length,
                    Persist = CredPersistLocalMachine
                };

                // A flags value of 0 requests a plain write.
                if (CredWrite(ref credential, 0))
                    return true;

                // Surface the failure instead of silently dropping it — a token we
                // couldn't persist just vanishes on the next launch with no signal.
                int error = Marshal.GetLastWin32Error();
                Log.Warn($"CredWrite failed for '{target}' (Win32 error {error}); token will not be persisted.");
                return false;
            }
            finally
            {
                // The managed bytes are zeroed first, and copying those zeros over the native
                // buffer then wipes the unmanaged copy before it is freed. This runs on both
                // success and failure.
                Array.Clear(secretBytes, 0, secretBytes.Length);
                // Skipped when AllocHGlobal threw, since nothing was allocated.
                if (credentialBlob != IntPtr.Zero)
                {
                    Marshal.Copy(secretBytes, 0, credentialBlob, secretBytes.Length);
                    Marshal.FreeHGlobal(credentialBlob);
                }
            }
        }

        public string Load(string target)
        {
            // A missing or unreadable credential yields null, which LoadPersistedToken treats as
            // nothing loaded.
            if (!TryRead(target, out IntPtr credentialPtr))
                return null;

            byte[] secretBytes = null;

            try
            {
                // Copies the native header into the managed struct; CredentialBlob still points
                // into the native block, so the bytes must be copied out before CredFree runs.
                var credential = Marshal.PtrToStructure<Credential>(credentialPtr);
                // An empty secret returns null just like a missing one; the finally block still
                // frees the native block.
                if (credential.CredentialBlobSize == 0)
                    return null;

                // checked makes a size above int.MaxValue throw OverflowException instead of
                // wrapping to a negative length.
                int secretSize = checked((int)credential.CredentialBlobSize);
                secretBytes = new byte[secretSize];
                Marshal.Copy(credential.CredentialBlob, secretBytes, 0, secretSize);
                // Decodes with UTF-8, the same encoding Save writes with.
                return Encoding.UTF8.GetString(secretBytes);
            }
            finally
            {
                // Only the managed copy is zeroed here; the native block is released by CredFree.
                if (secretBytes != null)
                    Array.Clear(secretBytes, 0, secretBytes.Length);
                CredFree(credentialPtr);
            }
        }

        /// <summary>
        /// Wraps CredRead for the generic type. On failure it logs unexpected errors and sets
        /// credentialPtr to zero, so callers never free an invalid pointer.
        /// </summary>
        private static bool TryRead(string target, out IntPtr credentialPtr)
        {
            if (CredRead(target, CredTypeGeneric, 0, out credentialPtr))
                return true;

            // Read straight after CredRead, before any other call can overwrite the last error
            // code.
            int error = Marshal.GetLastWin32Error();
            // ERROR_NOT_FOUND is the normal "nothing stored yet" answer; anything
            // else means we genuinely don't know whether a token exists, which
            // callers treat the same way (absent). Worth a log line either way.
            if (error != ErrorNotFound)
                Log.Warn($"CredRead failed for '{target}' (Win32 error {error}); token availability is unknown.");
            credentialPtr = IntPtr.Zero;
            return false;
        }

        /// <summary>
        /// Deletes the generic credential for the target. Not-found counts as success because no
        /// stored credential remains either way; other errors are logged and return false.
        /// </summary>
        public bool Remove(string target)
        {
            if (!CredDelete(target, CredTypeGeneric, 0))
            {
                int error = Marshal.GetLastWin32Error();
                if (error != ErrorNotFound)
                {
                    // Deletion failing isn't catastrophic, but the caller is usually
                    // resetting to a known-clean state, so silence here would hide why
                    // a stale credential is still sitting in the Credential Manager.
                    Log.Warn($"CredDelete failed for '{target}' (Win32 error {error}); token may persist in Credential Manager.");
                    return false;
                }
            }

            // Reached after a successful delete or when nothing was stored.
            return true;
        }
    }
}
