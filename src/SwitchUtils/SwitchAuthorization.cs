/*
 * Logs in to the switch and reports the outcome both as the bool result and through
 * SwitchLoginUserControl.CurrentState. AuthorizeSwitch first reruns protocol detection, then posts
 * the username and password as JSON to the login endpoint, using a handler built from
 * DetermineProtocol.AllowSelfSigned. A success with a non-empty auth_token hands the token to
 * SwitchTokenManager, and a 403 records a localized lockout message. Other responses set Error.
 * Exceptions set Failed, and on models with MAC filtering they also start the switch API timer and
 * add the switch page card properties.
 */
using ZalroRia.Configuration;
using ZalroRia.Controls;
using ZalroRia.DataModels;
using ZalroRia.Pages;
using ZalroRia.Utils;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils
{
    public class SwitchAuthorization
    {
        /// <summary>
        /// Turns remaining_block_time from a 403 response into the localized lockout text.
        /// </summary>
        private readonly TimeUnitsLocalization _timeUnitsLocalization;
        private readonly SwitchDataHandler _switchDataHandler;

        private readonly Translations translation = AppInfo.Translation;

        public SwitchAuthorization()
        {
            _timeUnitsLocalization = new TimeUnitsLocalization();
            _switchDataHandler = new SwitchDataHandler();
        }

        public async Task<bool> AuthorizeSwitch(string username, SecureString password)
        {
            // Stays Zero until the password is copied out, and the finally block frees it on every
            // exit path.
            IntPtr unmanagedString = IntPtr.Zero;

            try
            {
               SwitchLoginUserControl.CurrentState = SwitchLoginUserControl.SwitchAuthorizationState.Initial;

                // The password is decrypted into unmanaged memory here and turned into a managed
                // string only when the JSON body is built.
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(password);

                // default to secure connection https:// regardless of certificate status
                // unless no secure connections available then http://
                SwitchUserControl.DeterminedProtocol = await DetermineProtocol.DetermineProtocolAsync();

                // Accept self-signed certificates if required by the switch
                using (var httpClient = new HttpClient(DetermineProtocol.HttpFlagHandler(DetermineProtocol.AllowSelfSigned)))
                {
                    // DeterminedProtocol is null when every probe failed. The URL then has no
                    // scheme, and the exception the send raises lands in the catch block with
                    // state Failed.
                    var connectionUrl = $"{SwitchUserControl.DeterminedProtocol}{SwitchUserControl.LastKnownSwitchIP}/api/authentication/user/login/";
                    using (var request = new HttpRequestMessage(new HttpMethod("POST"), connectionUrl))
                    {
                        request.Content = new StringContent(JsonConvert.SerializeObject(new { username = username, password = Marshal.PtrToStringUni(unmanagedString) }));
                        request.Headers.Add("referer", $"{SwitchUserControl.DeterminedProtocol}{SwitchUserControl.LastKnownSwitchIP}/login/next_page/");
                        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");

                        // Only the login request is limited to 10 seconds. A timeout throws into
                        // the outer catch, which sets Failed rather than Error.
                        using (var cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                        {
                            var response = await httpClient.SendAsync(request, cancellationToken.Token);

                            // The body is parsed before the status is checked because the 403
                            // branch needs remaining_block_time from it. A body that is not JSON
                            // throws and ends in Failed.
                            dynamic result = JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync());

                            // 403 is checked first and means logins are currently blocked. For
                            // example, remaining_block_time 120 is passed with the current
                            // language to build the text the login control shows.
                            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            {
                                // Unauthorized - timeout
                                int remainingBlockTime = result.remaining_block_time;
                                string localizedBlockTime = _timeUnitsLocalization.GetLocalizedLockoutMessage(remainingBlockTime, LanguageUtils.Language);
                                SwitchLoginUserControl.LoginBlockedTime = localizedBlockTime;
                                SwitchLoginUserControl.CurrentState = SwitchLoginUserControl.SwitchAuthorizationState.Forbidden;
                                return false;
                            }

                            if (response.IsSuccessStatusCode)
                            {
                                // A 2xx response whose auth_token is missing or empty falls
                                // through to the Error state below.
                                if (!String.IsNullOrEmpty((string)result?.auth_token))
                                {
                                    // The token is handed to SwitchTokenManager, and its return
                                    // value is ignored here.
                                    SwitchTokenManager.GetSecureToken((string)result?.auth_token);
                                    // set Login State to completed
                                     
                                    SwitchLoginUserControl.CurrentState = SwitchLoginUserControl.SwitchAuthorizationState.Completed;

                                    return true;
                                }
                            }
                       
                            SwitchLoginUserControl.CurrentState = SwitchLoginUserControl.SwitchAuthorizationState.Error;
                            return false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Failed marks an exception and is kept separate from Error, which marks an
                // unexpected response.
                SwitchLoginUserControl.CurrentState = SwitchLoginUserControl.SwitchAuthorizationState.Failed;
                

                // On models with MAC filtering, a failed login still calls SwitchApiTimer and
                // refreshes the switch page cards.
                if (NvrModel.SupportMacFiltering)
                {
                    _switchDataHandler.SwitchApiTimer();
                    SwitchPage.AddCardProperties();
                }


                return false;
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
    }
}
