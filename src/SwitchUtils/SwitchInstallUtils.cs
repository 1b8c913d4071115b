/*
 * Uploads a switch firmware file and then asks the switch to reboot, reporting progress through
 * the static Installing, InstallationFailed and Rebooting flags rather than return values. Both
 * handlers decrypt the SecureString token into unmanaged memory, send it as a "Token"
 * Authorization header, and zero and free that memory in finally. They reuse DetermineProtocol's
 * scheme and certificate setting together with SwitchUserControl.LastKnownSwitchIP, so protocol
 * detection must have run first. Exceptions are swallowed, and their only effect is setting
 * InstallationFailed.
 */
using System;
using System.Windows;
using ZalroRia.Controls;
using System.Net.Http;
using System.Threading.Tasks;
using System.Security;
using System.Runtime.InteropServices;
using ZalroRia.DataModels;
using ZalroRia.Utils;
using ZalroRia.Pages;
using System.Net.Http.Headers;
using System.IO;
using Path = System.IO.Path;
using File = System.IO.File;
using System.Collections.Generic;

namespace ZalroRia.SwitchUtils
{
    public class SwitchInstallUtils
    {
        /// <summary>
        /// Set only after the reboot request returns a success status; this class never clears it.
        /// </summary>
        public static bool Rebooting = false;
        public static bool Installing = false;
        public static bool InstallationFailed = false;

        /// <summary>
        /// After a successful upload Installing stays true. It is cleared by a failure here or by
        /// SwitchRebootHandler.
        /// </summary>
        public static async Task SwitchInstallHandler(SecureString secureToken)
        {
            var unmanagedToken = IntPtr.Zero;
            try
            {
                unmanagedToken = Marshal.SecureStringToGlobalAllocUnicode(secureToken);
                Installing = true;
                InstallationFailed = false;

                using (HttpClient client = new HttpClient(DetermineProtocol.HttpFlagHandler(DetermineProtocol.AllowSelfSigned)))
                {

                    client.DefaultRequestHeaders.Add("Authorization", $"Token {Marshal.PtrToStringUni(unmanagedToken)}");

                    using (var content = new MultipartFormDataContent())
                    {
                        string filePath = SwitchUserControl.GetSwitchBin;
                        // A missing firmware file is handled the same way as a failed upload: the
                        // exception sets InstallationFailed.
                        if (File.Exists(filePath))
                        {
                            FileStream fs = File.OpenRead(filePath);

                            var streamContent = new StreamContent(fs);
                            streamContent.Headers.Add("Content-Type", "application/octet-stream");
                            streamContent.Headers.Add("Content-Disposition", $"form-data; name=\"file\"; filename=\"{Path.GetFileName(filePath)}\"");
                            // The file goes into a multipart part named "file" under its own file
                            // name, with Content-Type and Content-Disposition set on the part
                            // itself.
                            content.Add(streamContent, "file", Path.GetFileName(filePath));

                            var apiUrl = $"{SwitchUserControl.DeterminedProtocol}{SwitchUserControl.LastKnownSwitchIP}/api/software_center/firmware/";
                            // No cancellation token is passed, so only HttpClient's default
                            // timeout limits the upload.
                            var result = await client.PostAsync(apiUrl, content);

                            if (!result.IsSuccessStatusCode)
                            {
                                fs.Close();
                                // A non-success status is turned into an exception so that the
                                // catch block is the one place the failure flags get set.
                                throw new Exception();
                            }
                        }
                        else
                        {
                            throw new Exception();
                        }
                    }
                }
            }
            catch (Exception)
            {
                InstallationFailed = true;
                Installing = false;
            }
            finally
            {
                if (unmanagedToken != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(unmanagedToken);
                }
            }
        }

        public static async Task SwitchRebootHandler(SecureString secureToken)
        {
            IntPtr unmanagedToken = IntPtr.Zero;

            try
            {
                Installing = false;

                // The local firmware file is deleted before the reboot request is sent, so it is
                // gone even if that request fails. A later install needs a fresh file.
                if (File.Exists(SwitchUserControl.GetSwitchBin))
                    File.Delete(SwitchUserControl.GetSwitchBin); // deletes to not reinstall unintentionally

                unmanagedToken = Marshal.SecureStringToGlobalAllocUnicode(secureToken);

                var restApi = $"{SwitchUserControl.DeterminedProtocol}{SwitchUserControl.LastKnownSwitchIP}/api/toolkit/actions/reboot/";

                var req = new HttpRequestMessage(HttpMethod.Post, restApi);
                req.Headers.Add("Authorization", $"Token {Marshal.PtrToStringUni(unmanagedToken)}");
                // The body is a form with a single empty field named data.
                req.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "data", "" }
                });

                using (var httpClient = new HttpClient(DetermineProtocol.HttpFlagHandler(DetermineProtocol.AllowSelfSigned)))
                {
                    var res = await httpClient.SendAsync(req);

                    // The response body is read but not used; only the status code decides the
                    // outcome.
                    await res.Content.ReadAsStringAsync();

                    if (res.IsSuccessStatusCode)
                    {
                        Rebooting = true;
                        // After a successful reboot request the stored token is emptied, so later
                        // calls need a new login.
                        SwitchTokenManager.SecureToken.Clear(); // clear token
                    }
                }
            }
            catch
            {
                // A failure here also sets InstallationFailed, and Rebooting stays false.
                InstallationFailed = true;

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
