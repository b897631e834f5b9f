using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Agent;
using App.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using nj;

namespace Tests.Service
{
    /// <summary>
    /// The service started with Dentrix on (ODBC to the local PostgreSQL) and its cloud link
    /// pointed at the Mercure hub and token API stand-ins, which run from their build output on
    /// free ports. Everything published to the agent's reply topic is collected here.
    /// </summary>
    public sealed class CloudLinkFixture : IDisposable
    {
        /// <summary>
        /// These must match both the tokens the hub process is started with and the ones written
        /// into the settings, or publishing and subscribing are refused.
        /// </summary>
        private const string PublishToken = "publish-token", SubscribeToken = "subscribe-token";
        private readonly List<Process> standIns = new List<Process>();
        /// <summary>
        /// Both processes write into this one queue. WaitForStandIn takes lines off it, so lines
        /// read past while waiting for another prefix are gone for later waits.
        /// </summary>
        private readonly BlockingCollection<string> standInOutput = new BlockingCollection<string>();
        private readonly BlockingCollection<JObject> replies = new BlockingCollection<JObject>();
        /// <summary>
        /// The reply subscription is one GET that stays open for the fixture's whole life. The
        /// default 100 s timeout would cut it off.
        /// </summary>
        private readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly string settingsFile, shippedSettings, hubUrl;
        private readonly ListenerConfig service;

        public readonly string UploadFolder = Path.Combine(Path.GetTempPath(), "cloud-uploads-" + Guid.NewGuid().ToString("N"));

        public CloudLinkFixture()
        {
            // A copy of the shipped settings with Dentrix on and the cloud link at the stand-ins,
            // written plain beside the loaded Agent assembly; the shipped text is put back after.
            settingsFile = Path.Combine(Path.GetDirectoryName(typeof(ListenerConfig).Assembly.Location), ResourceStrings.Bo());
            // The shipped text is read from the repository rather than the output folder, and
            // Dispose writes it back unchanged.
            shippedSettings = File.ReadAllText(Path.Combine(RepositoryFolder, "001_App", "Agent.settings"));
            int hubPort = FreePort(), tokenPort = FreePort();
            hubUrl = "http://127.0.0.1:" + hubPort + "/.well-known/mercure";
            // Its own websocket ports, and no desktop helper (which would join the service on the
            // helper's configured port and replace other runs' helpers).
            var values = new Dictionary<string, string>
            {
                ["CoreListeningPort"] = FreePort().ToString(),
                ["InterProgramCommunicationsListeningPort"] = FreePort().ToString(),
                ["DesktopInterfaceProcessName"] = "NoDesktopHelper",
                ["DesktopInterfaceFileName"] = "NoDesktopHelper.exe",
                ["AgentUuid"] = "cloud-test-agent",
                ["MercureBaseUrl"] = hubUrl,
                ["MercurePublishToken"] = PublishToken,
                ["MercureSubscribeToken"] = SubscribeToken,
                ["CognitoTokenApiBaseUrl"] = "http://127.0.0.1:" + tokenPort,
                ["CognitoUsername"] = "agent",
                ["CognitoPassword"] = "secret",
                ["DentrixConfig"] = ResourceStrings.DentrixEnabledValue()
            };
            // Multiline makes ^ and $ match per line. Only lines of the form name: "value" whose
            // name is a key above are rewritten. For example, AgentUuid: "x" becomes AgentUuid:
            // "cloud-test-agent". Every other line is kept verbatim.
            File.WriteAllText(settingsFile, Regex.Replace(shippedSettings, "^(\\w+): \".*\"$", line => values.TryGetValue(line.Groups[1].Value, out string value) ? line.Groups[1].Value + ": \"" + value + "\"" : line.Value, RegexOptions.Multiline));
            // Loaded only after the edited file is written, so the settings read below hold the
            // new values.
            SettingsStore.Load();
            AgentSettings settings = SettingsStore.GetSettings();

            StartStandIn("MercureHub", "--port", hubPort, "--publish-token", PublishToken, "--subscribe-token", SubscribeToken);
            StartStandIn("TokenApi", "--port", tokenPort, "--folder", UploadFolder, "--username", "agent", "--password", "secret",
                "--authenticate", ResourceStrings.cu() + settings.CognitoTokenApiAuthenticateEndpoint,
                "--validate", ResourceStrings.cu() + settings.CognitoTokenApiValidateEndpoint,
                "--upload-url", ResourceStrings.cu() + settings.CognitoTokenApiS3UploadEndpoint,
                "--valid-status", ResourceStrings.fh(), "--invalid-status", ResourceStrings.Ei());
            // The subscription starts before the service does, so the service's first messages are
            // not published before anyone listens.
            Task.Run(ReadRepliesAsync);
            // Waits until the hub reports the subscriber on the reply topic.
            WaitForStandIn("subscribed: " + settings.MercurePublishTopicBase + settings.AgentUuid);

            // The constructor is not public.
            service = (ListenerConfig)Activator.CreateInstance(typeof(ListenerConfig), true);
            Call("OnStart", new object[] { new string[0] });
            // Run must not publish commands before the service itself is subscribed to its command
            // topic.
            WaitForStandIn("subscribed: " + settings.MercureSubscribeTopicBase + settings.AgentUuid);
            // Takes the startup message off the queue so it can never be taken for a command's
            // reply.
            Receive(reply => (string)reply["command"] == IntegrationMessages.StartupMessage.CommandName);
        }

        /// <summary>
        /// Sends the command (JSON, loosely written) under a new message id and returns what came
        /// back for that id, up to its last status.
        /// </summary>
        public List<JObject> Run(string command)
        {
            JObject message = JObject.Parse(command);
            // A fresh id replaces any messageUuid given in the command text.
            message["messageUuid"] = Guid.NewGuid().ToString();
            return Publish(message.ToString(Formatting.None), (string)message["messageUuid"]);
        }

        /// <summary>
        /// Takes raw data so a caller can send text that is not valid JSON under an id it chose.
        /// </summary>
        public List<JObject> Publish(string data, string messageUuid)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, hubUrl)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["topic"] = SettingsStore.GetSettings().MercureSubscribeTopicBase + SettingsStore.GetSettings().AgentUuid,
                    ["data"] = data
                })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", PublishToken);
            client.SendAsync(request).Result.EnsureSuccessStatusCode();
            // "Received" acknowledgements do not end the wait. The first other status update for
            // the id does.
            return Receive(reply => (string)reply["messageUuid"] == messageUuid && (string)reply["command"] == IntegrationMessages.StatusUpdateMessage.CommandName
                && (string)reply["status"] != IntegrationMessages.ResultStatuses.Received, messageUuid);
        }

        public void Dispose()
        {
            Call("OnStop", new object[0]);
            // Ends the open subscription request so ReadRepliesAsync stops.
            client.CancelPendingRequests();
            foreach (Process standIn in standIns)
            {
                standIn.Kill();
                // Waits for each process to exit so its port and files are released before the
                // next fixture starts.
                standIn.WaitForExit();
            }
            File.WriteAllText(settingsFile, shippedSettings);
            if (Directory.Exists(UploadFolder))
                Directory.Delete(UploadFolder, true);
        }

        /// <summary>
        /// Takes replies until one meets the condition; returns it with the earlier ones for the id.
        /// </summary>
        private List<JObject> Receive(Func<JObject, bool> last, string messageUuid = null)
        {
            var found = new List<JObject>();
            // Each take waits up to 30 s. A steady flow of unrelated replies therefore lengthens
            // the total wait. Replies that neither carry the id nor meet the condition are
            // dropped.
            while (replies.TryTake(out JObject reply, TimeSpan.FromSeconds(30)))
            {
                // With messageUuid null, replies that have no messageUuid field are collected too.
                if ((string)reply["messageUuid"] == messageUuid || last(reply))
                    found.Add(reply);
                if (last(reply))
                    return found;
            }
            throw new TimeoutException("No last reply for " + messageUuid + " after " + JsonConvert.SerializeObject(found));
        }

        private async Task ReadRepliesAsync()
        {
            AgentSettings settings = SettingsStore.GetSettings();
            var request = new HttpRequestMessage(HttpMethod.Get, hubUrl + "?topic=" + Uri.EscapeDataString(settings.MercurePublishTopicBase + settings.AgentUuid));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SubscribeToken);
            // ResponseHeadersRead makes SendAsync return at the headers instead of buffering a
            // body that never ends.
            using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
            using (var reader = new StreamReader(await response.Content.ReadAsStreamAsync()))
            {
                var data = new StringBuilder();
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // Only "data: " lines, with the space, count. The data lines of one event are
                    // joined with no separator, and a blank line ends the event. Other fields are
                    // ignored.
                    if (line.StartsWith("data: "))
                        data.Append(line.Substring(6));
                    else if (line.Length == 0 && data.Length > 0)
                    {
                        replies.Add(JObject.Parse(data.ToString()));
                        data.Clear();
                    }
                }
            }
        }

        private void StartStandIn(string name, params object[] arguments)
        {
            // The stand-ins are built beside this solution's other projects: stubs/<name>/bin/<configuration>/net48.
            var testOutput = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            // From tests/bin/Debug/net48 this gives
            // stubs/MercureHub/bin/Debug/net48/MercureHub.exe.
            string program = Path.Combine(RepositoryFolder, "stubs", name, "bin", testOutput.Parent.Name, testOutput.Name, name + ".exe");
            var standIn = new Process
            {
                StartInfo = new ProcessStartInfo("mono", "\"" + program + "\" " + string.Join(" ", Array.ConvertAll(arguments, argument => "\"" + argument + "\"")))
                {
                    // Output can only be redirected without shell execute.
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            // A null line marks the end of the stream and is not queued.
            standIn.OutputDataReceived += (sender, line) => { if (line.Data != null) standInOutput.Add(line.Data); };
            standIn.Start();
            standIn.BeginOutputReadLine();
            standIns.Add(standIn);
            // Returns only after the banner, so the process is listening before anything uses it.
            WaitForStandIn(name == "MercureHub" ? "Mercure hub stand-in listening" : "Token API and S3 stand-in listening");
        }

        private void WaitForStandIn(string start)
        {
            while (standInOutput.TryTake(out string line, TimeSpan.FromSeconds(30)))
            {
                if (line.StartsWith(start))
                    return;
            }
            throw new TimeoutException("The stand-ins never wrote: " + start);
        }

        // The tests run from tests/bin/<configuration>/net48.
        private static string RepositoryFolder => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once so the child
            // process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Call(string method, object[] arguments)
        {
            // OnStart and OnStop are non-public instance methods, called here through reflection
            // in place of a service host.
            typeof(ListenerConfig).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, arguments);
        }
    }
}
