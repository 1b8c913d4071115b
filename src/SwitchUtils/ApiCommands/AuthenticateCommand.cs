/*
 * Logs in to a device's HTTP API by posting a JSON user and password body, then turns the reply
 * into an AuthenticationResult. BuildRequest produces the POST. The caller sends it and passes the
 * response to ProcessResponseAsync. That method separates three cases: a forbidden reply (blocked,
 * with the remaining block time), a success reply (carrying the auth token), and anything else (a
 * plain failure).
 */
using ZalroRia.SwitchUtils.Interfaces;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Threading.Tasks;

namespace ZalroRia.SwitchUtils.ApiCommands
{
    public class AuthenticateCommand : IApiCommand<AuthenticationResult>
    {
        public AuthenticateCommand(string ipAddress, string protocol, string username, SecureString password)
        {
            IpAddress = ipAddress;
            Protocol = protocol;
            Username = username;
            Password = password;
        }

        public string IpAddress { get; }
        public string Protocol { get; }
        public string Username { get; }
        public SecureString Password { get; }

        /// <summary>
        /// Only the "https-relaxed" protocol value, compared ignoring case, turns certificate
        /// checks off; every other value reports true.
        /// </summary>
        public bool ValidateCertificate => !Protocol.Equals("https-relaxed", StringComparison.OrdinalIgnoreCase);

        public HttpRequestMessage BuildRequest()
        {
            // "https-relaxed" is not a real URL scheme, so it is replaced with "https"; any other
            // protocol string becomes the scheme unchanged.
            string urlProtocol = Protocol == "https-relaxed" ? "https" : Protocol;
            string requestUrl = $"{urlProtocol}://{IpAddress}/api/authentication/user/login/";
            
            // Unwraps the SecureString into a plain managed string so it can be serialized into
            // the JSON body.
            string password = new System.Net.NetworkCredential(string.Empty, Password).Password;
            string payload = JsonConvert.SerializeObject(new
            {
                user = Username,
                passwd = password
            });
            
            var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
            request.Content = new StringContent(payload);
            
            // Add required headers
            request.Headers.Add("referer", $"{urlProtocol}://{IpAddress}/login/next_page/");
            // StringContent defaults to text/plain, so the header is replaced to mark the body as
            // JSON.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            return request;
        }

        public async Task<AuthenticationResult> ProcessResponseAsync(HttpResponseMessage response)
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            // Parsed before the status check so both the forbidden and success branches can read
            // fields; a body that is not JSON throws here.
            dynamic? responseData = JsonConvert.DeserializeObject(responseBody);

            // Checked before the success test; a 403 means the account is blocked, and a missing
            // remaining_block_time field yields 0 seconds.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                int remainingBlockTime = responseData?.remaining_block_time ?? 0;
                return new AuthenticationResult(false, true, remainingBlockTime, null);
            }

            if (response.IsSuccessStatusCode)
            {
                // If the body has no auth_token field, the result reports success with a null
                // token.
                string? authToken = responseData?.auth_token;
                return new AuthenticationResult(true, false, 0, authToken);
            }

            // Any other status, such as 401 or 500, yields a plain failure with no block flag.
            return new AuthenticationResult(false, false, 0, null);
        }
    }
}
