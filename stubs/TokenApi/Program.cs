// Stand-in for the token API (the sign-in service in front of the S3 upload) and for S3 itself,
// as App.Data.CognitoAuthService calls them. It answers on http://127.0.0.1:<port>/:
//   GET <authenticate route>, JSON body {"username","password"}: for the credentials given at
//       start, an AuthenticationResult-shaped reply carrying a new access token that lives
//       <lifetime> seconds; other credentials get 401
//   GET <validate route>, JSON body {"token"}: {"isTokenExpired","timeRemaining"} (seconds) for a
//       token it issued; any other token is expired with no time left
//   GET <upload URL route>, JSON body {"token","bucket","objectKey"}: for a live token,
//       {"tokenStatus": <valid status>, "url": a presigned-style URL back at this program};
//       for any other token {"tokenStatus": <invalid status>}
//   PUT <that URL>: with its signature intact and not expired, stores the body as
//       <folder>/<bucket>/<objectKey>
// The GETs carry their JSON in the body, as the client sends them. The routes and the two
// statuses are the values the client compares with (its route prefix and status accessors), so
// they are given at start rather than fixed here.
// Start: mono TokenApi.exe --port <port> --folder <upload folder> --username <name>
//   --password <password> --authenticate <route> --validate <route> --upload-url <route>
//   --valid-status <status> --invalid-status <status> [--lifetime <seconds, default 3600>]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TokenApi
{
    internal static class Program
    {
        private const int UrlLifetimeSeconds = 900;
        private static readonly ConcurrentDictionary<string, DateTime> Issued = new ConcurrentDictionary<string, DateTime>();
        private static readonly byte[] SigningKey = RandomBytes(32);
        private static Dictionary<string, string> options;
        private static string baseUrl;

        private static int Main(string[] args)
        {
            options = new Dictionary<string, string> { ["--lifetime"] = "3600" };
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }

            var required = new[] { "--port", "--folder", "--username", "--password", "--authenticate", "--validate", "--upload-url", "--valid-status", "--invalid-status" };
            if (required.Any(name => !options.ContainsKey(name)))
            {
                Console.Error.WriteLine("usage: TokenApi.exe " + string.Join(" ", required.Select(name => name + " <value>")) + " [--lifetime <seconds>]");
                return 2;
            }

            baseUrl = "http://127.0.0.1:" + options["--port"] + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("Token API and S3 stand-in listening on " + baseUrl);
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            try
            {
                if (request.HttpMethod == "PUT")
                {
                    Store(context);
                }
                else if (request.HttpMethod == "GET" && path == options["--authenticate"])
                {
                    Authenticate(context, ReadJson(request));
                }
                else if (request.HttpMethod == "GET" && path == options["--validate"])
                {
                    var token = (string)ReadJson(request)["token"];
                    var remaining = Remaining(token);
                    Console.WriteLine("validate: " + remaining + " s left");
                    Answer(context.Response, 200, new JObject { ["isTokenExpired"] = remaining <= 0, ["timeRemaining"] = remaining });
                }
                else if (request.HttpMethod == "GET" && path == options["--upload-url"])
                {
                    UploadUrl(context, ReadJson(request));
                }
                else
                {
                    Answer(context.Response, 404, new JObject { ["errorMessage"] = "no route " + request.HttpMethod + " " + path });
                }
            }
            catch (JsonException ex)
            {
                Answer(context.Response, 400, new JObject { ["errorMessage"] = ex.Message });
            }
            catch (Exception ex)
            {
                Console.WriteLine("request failed: " + ex.Message);
                Answer(context.Response, 500, new JObject { ["errorMessage"] = ex.Message });
            }
        }

        private static void Authenticate(HttpListenerContext context, JObject body)
        {
            if ((string)body["username"] != options["--username"] || (string)body["password"] != options["--password"])
            {
                Console.WriteLine("authenticate: refused " + body["username"]);
                Answer(context.Response, 401, new JObject { ["errorMessage"] = "Incorrect username or password.", ["errorType"] = "NotAuthorizedException" });
                return;
            }

            var lifetime = int.Parse(options["--lifetime"]);
            var token = Hex(RandomBytes(32));
            Issued[token] = DateTime.UtcNow.AddSeconds(lifetime);
            Console.WriteLine("authenticate: issued a token for " + lifetime + " s");
            Answer(context.Response, 200, new JObject
            {
                ["ChallengeParameters"] = new JObject(),
                ["AuthenticationResult"] = new JObject { ["AccessToken"] = token, ["ExpiresIn"] = lifetime, ["TokenType"] = "Bearer" },
                ["ResponseMetadata"] = new JObject { ["RequestId"] = Guid.NewGuid().ToString(), ["HTTPStatusCode"] = 200, ["RetryAttempts"] = 0 }
            });
        }

        private static void UploadUrl(HttpListenerContext context, JObject body)
        {
            var bucket = (string)body["bucket"];
            var objectKey = (string)body["objectKey"];
            if (Remaining((string)body["token"]) <= 0)
            {
                Console.WriteLine("upload URL: token refused");
                Answer(context.Response, 200, new JObject { ["tokenStatus"] = options["--invalid-status"] });
                return;
            }

            if (string.IsNullOrEmpty(bucket) || string.IsNullOrEmpty(objectKey))
            {
                Answer(context.Response, 400, new JObject { ["errorMessage"] = "bucket and objectKey are required" });
                return;
            }

            var target = bucket + "/" + objectKey;
            var expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + UrlLifetimeSeconds;
            var url = baseUrl + string.Join("/", target.Split('/').Select(Uri.EscapeDataString)) + "?Expires=" + expires + "&Signature=" + Sign(target, expires);
            Console.WriteLine("upload URL: " + url);
            Answer(context.Response, 200, new JObject { ["tokenStatus"] = options["--valid-status"], ["url"] = url });
        }

        private static void Store(HttpListenerContext context)
        {
            var request = context.Request;
            var target = string.Join("/", request.RawUrl.Split('?')[0].TrimStart('/').Split('/').Select(Uri.UnescapeDataString));
            long.TryParse(request.QueryString["Expires"], out var expires);
            if (expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds() || request.QueryString["Signature"] != Sign(target, expires))
            {
                Console.WriteLine("upload refused: " + target);
                Answer(context.Response, 403, new JObject { ["errorMessage"] = "signature does not match or has expired" });
                return;
            }

            var file = Path.Combine(options["--folder"], target);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var stream = File.Create(file))
            {
                request.InputStream.CopyTo(stream);
            }

            Console.WriteLine("stored " + file + " (" + new FileInfo(file).Length + " bytes)");
            context.Response.StatusCode = 200;
            context.Response.Close();
        }

        private static JObject ReadJson(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        // Seconds the token has left; 0 for a token this program did not issue or that has run out.
        private static long Remaining(string token)
        {
            return token != null && Issued.TryGetValue(token, out var expiry) ? Math.Max(0, (long)(expiry - DateTime.UtcNow).TotalSeconds) : 0;
        }

        private static string Sign(string target, long expires)
        {
            using (var hmac = new HMACSHA256(SigningKey))
            {
                return Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes("PUT\n" + target + "\n" + expires)));
            }
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return bytes;
        }

        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static void Answer(HttpListenerResponse response, int status, JObject json)
        {
            var bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
