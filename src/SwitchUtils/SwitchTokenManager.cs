/*
 * Holds the switch API token in one static SecureString shared across the switch code and
 * validates it with a request to the switch's static information endpoint.
 */
using ZalroRia.Controls;
using ZalroRia.SwitchUtils;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils
{
    public class SwitchTokenManager
    {
        /// <summary>
        /// GetSecureToken overwrites this instance in place, and StopApiPolling and failed
        /// validations clear it, so every holder of the reference sees those changes.
        /// </summary>
        public static SecureString SecureToken = new SecureString();

        /// <summary>
        /// Clears and refills the shared token and returns that same instance, not a copy; a null
        /// argument throws in the loop and yields null.
        /// </summary>
        public static SecureString GetSecureToken(string unsecureToken)
        {
            try
            {
                string user = unsecureToken;

                SecureToken.Clear();

                foreach (char c in user)
                {
                    SecureToken.AppendChar(c);
                }

                return SecureToken;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only for a success status from the last known switch IP. A 401 or any
        /// exception clears the shared token; other failure statuses return false and keep it.
        /// </summary>
        public static async Task<bool> IsTokenValid(SecureString secureToken)
        {
            string url = $"{SwitchUserControl.DeterminedProtocol}{SwitchUserControl.LastKnownSwitchIP}/api/toolkit/informationgeneralstatic/";

            if (secureToken == null || secureToken.Length == 0)
            {
                return false;
            }

            IntPtr unmanagedToken = IntPtr.Zero;

            try
            {
                unmanagedToken = Marshal.SecureStringToGlobalAllocUnicode(secureToken);

                HttpClient httpClient = new HttpClient(DetermineProtocol.HttpFlagHandler(DetermineProtocol.AllowSelfSigned));
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", Marshal.PtrToStringUni(unmanagedToken));

                // With no protocol determined yet, the URL built above lacks a scheme and is
                // rebuilt using DetermineProtocolAsync.
                if (string.IsNullOrEmpty(SwitchUserControl.DeterminedProtocol))
                {
                    url = $"{await DetermineProtocol.DetermineProtocolAsync()}{SwitchUserControl.LastKnownSwitchIP}/api/toolkit/informationgeneralstatic/";
                }

                HttpResponseMessage response = await httpClient.GetAsync(url);
                string content = await response.Content.ReadAsStringAsync();

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    SecureToken.Clear();
                    return false;
                }

                return response.IsSuccessStatusCode;
            }
            catch
            {
                SecureToken.Clear();
                return false;
            }
            finally
            {
                if (unmanagedToken != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(unmanagedToken);
                }
            }
        }

    }
}
