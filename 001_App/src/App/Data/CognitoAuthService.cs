/*
 * Obtains an upload address from a token API and sends data to an address with a PUT, keeping an
 * access token in the shared settings. RequestS3UploadUrl first calls ValidateToken, which either
 * keeps the stored token or calls Authenticate. Authenticate logs in with the configured username
 * and password and writes a new token back to the settings. Each token API call is a GET carrying
 * a JSON body, sent through a handler from CreateHandler and waited on synchronously via
 * SendRequestAsync. Token check and log-in failures are only logged, so the upload request still
 * goes out with whatever token the settings hold.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Agent;
using nj;

namespace App.Data
{
    /// <summary>
    /// Cognito Token API integration for S3 upload
    /// </summary>
    internal static class CognitoAuthService
    {
        public static string RequestS3UploadUrl(string path, string fileContent)
        {
            // Runs first so that a missing or near-expiry token is replaced before it is read into
            // the request below.
            ValidateToken();

            var requestObj = new IntegrationMessages.S3UploadRequest
            {
                Token = SettingsStore.GetSettings().CognitoAccessToken,
                Bucket = path,
                ObjectKey = fileContent
            };

            // The address is the base URL, a separator from ResourceStrings.cu() and the endpoint;
            // the validate and authenticate URLs are built the same way.
            var url = new Uri(SettingsStore.GetSettings().CognitoTokenApiBaseUrl + ResourceStrings.cu() + SettingsStore.GetSettings().CognitoTokenApiS3UploadEndpoint);
            var handler = CreateHandler();
            var client = new HttpClient(handler);
            
            var request = new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = url,
                Content = new StringContent(JsonConvert.SerializeObject(requestObj), Encoding.UTF8, ResourceStrings.fG())
            };
            
            // Task.Run moves the async send onto the thread pool and this method blocks on it,
            // keeping the public method synchronous; GetAwaiter().GetResult() rethrows a failure
            // from SendRequestAsync without wrapping it.
            var (response, json) = Task.Run(() => SendRequestAsync(client, request)).GetAwaiter().GetResult();
            
            if (!response.IsSuccessStatusCode)
                throw new Exception(string.Format(ResourceStrings.fg(), response.StatusCode));

            var result = JsonConvert.DeserializeObject<IntegrationMessages.TokenStatusResponse>(json);
            if (result == null)
                throw new Exception(ResourceStrings.fH());

            var status = result.TokenStatus;
            // Only the status matching fh() can produce a result, and only with a non-empty Url; a
            // successful response with any other status still reaches the exception at the bottom.
            if (status == ResourceStrings.fh())
            {
                if (!string.IsNullOrEmpty(result.Url))
                {
                    Common.Log.Log.WriteInfoLog(ResourceStrings.fI());
                    return result.Url;
                }
                throw new Exception(ResourceStrings.fi());
            }

            if (status == ResourceStrings.Ei())
                throw new Exception(ResourceStrings.fJ());

            throw new Exception(string.Format(ResourceStrings.fg(), response.StatusCode));
        }

        internal static async Task RequestS3UploadUrlAsync(string uri, string json)
        {
            try
            {
                // The JSON text is sent as raw UTF-8 bytes through StreamContent, which sets no
                // content type header.
                var dta = Encoding.UTF8.GetBytes(json);
                var ms = new System.IO.MemoryStream(dta);
                var content = new StreamContent(ms);
                var response = await new HttpClient().PutAsync(new Uri(uri), content);
                // Non-2xx statuses throw here and, like send failures, are logged in the catch and
                // rethrown to the caller.
                response.EnsureSuccessStatusCode();
                Common.Log.Log.WriteInfoLog(ResourceStrings.KV());
            }
            catch
            {
                Common.Log.Log.WriteErrorLog(ResourceStrings.Kv());
                throw;
            }
        }

        private static void ValidateToken()
        {
            try
            {
                var requestObj = new IntegrationMessages.AuthTokenMessage
                {
                    Token = SettingsStore.GetSettings().CognitoAccessToken
                };

                // An empty token skips validation entirely and goes straight to log-in.
                if (string.IsNullOrEmpty(requestObj.Token))
                {
                    Common.Log.Log.WriteInfoLog(ResourceStrings.fj());
                    Authenticate();
                    return;
                }

                var url = new Uri(SettingsStore.GetSettings().CognitoTokenApiBaseUrl + ResourceStrings.cu() + SettingsStore.GetSettings().CognitoTokenApiValidateEndpoint);
                var handler = CreateHandler();
                var client = new HttpClient(handler);

                var request = new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = url,
                    Content = new StringContent(JsonConvert.SerializeObject(requestObj), Encoding.UTF8, ResourceStrings.fG())
                };

                var (response, json) = Task.Run(() => SendRequestAsync(client, request)).GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                {
                    var expResponse = JsonConvert.DeserializeObject<IntegrationMessages.TokenStatusMessage>(json);

                    // A missing body or a TimeRemaining of 30 or less triggers log-in, while 31
                    // keeps the current token; a non-success response below only logs and leaves
                    // the token unchanged.
                    if (expResponse == null || expResponse.TimeRemaining <= 30)
                    {
                        Common.Log.Log.WriteInfoLog(ResourceStrings.fK());
                        Authenticate();
                    }
                }
                else
                {
                    Common.Log.Log.WriteErrorLog(string.Format(ResourceStrings.fk(), response.StatusCode));
                }
            }
            catch (Exception ex)
            {
                // Every failure, including one thrown from Authenticate, ends here after logging,
                // so the caller carries on regardless.
                Common.Log.Log.LogException(ex, ResourceStrings.fL());
            }
        }

        private static void Authenticate()
        {
            try
            {
                var requestObj = new IntegrationMessages.LoginCredentialsMessage
                {
                    Username = SettingsStore.GetSettings().CognitoUsername,
                    Password = SettingsStore.GetSettings().CognitoPassword
                };

                var url = new Uri(SettingsStore.GetSettings().CognitoTokenApiBaseUrl + ResourceStrings.cu() + SettingsStore.GetSettings().CognitoTokenApiAuthenticateEndpoint);
                var handler = CreateHandler();
                var client = new HttpClient(handler);

                var request = new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = url,
                    Content = new StringContent(JsonConvert.SerializeObject(requestObj), Encoding.UTF8, ResourceStrings.fG())
                };

                var (response, json) = Task.Run(() => SendRequestAsync(client, request)).GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                {
                    var expResponse = JsonConvert.DeserializeObject<IntegrationMessages.AuthenticationResponse>(json);

                    if (expResponse != null)
                    {
                        // The new token is written to the object GetSettings returns, which is
                        // where ValidateToken and RequestS3UploadUrl read it on later calls.
                        SettingsStore.GetSettings().CognitoAccessToken = expResponse.AuthenticationResult.AccessToken;
                    }
                }
                else
                {
                    // This throw is caught by the catch just below, so a rejected log-in only
                    // leaves a log entry.
                    throw new Exception(ResourceStrings.fl());
                }
            }
            catch (Exception ex)
            {
                Common.Log.Log.LogException(ex, ResourceStrings.fM());
            }
        }

        /// <summary>
        /// The token API's GETs carry a JSON body: on Windows WinHttpHandler sends it, under Mono
        /// (no winhttp.dll) its own HttpClientHandler does.
        /// </summary>
        private static HttpMessageHandler CreateHandler()
        {
            return Type.GetType("Mono.Runtime") != null ? new HttpClientHandler() : (HttpMessageHandler)new WinHttpHandler();
        }

        /// <summary>
        /// Sends the request and reads the body as a string. On any exception it logs and rethrows,
        /// so the caller sees the failure itself.
        /// </summary>
        private static async Task<Tuple<HttpResponseMessage, string>> SendRequestAsync(HttpClient client, HttpRequestMessage request)
        {
            try
            {
                var response = await client.SendAsync(request);
                // The body is read whatever the status code, so callers get both the response and
                // its text.
                var content = await response.Content.ReadAsStringAsync();
                return new Tuple<HttpResponseMessage, string>(response, content);
            }
            catch (Exception ex)
            {
                Common.Log.Log.LogException(ex, ResourceStrings.Ku());
                throw;
            }
        }
    }
}
