using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Agent;
using App.Data;
using Common;
using Core.Utilities;
using Microsoft.Win32;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// The service's jobs after its start (J8-J12), each from OnStart. Under Mono the hosts file,
    /// the certificate (WssCertLocation) and the update folder are found relative to the working
    /// folder, so each test runs in a folder of its own with a hosts file that lacks the entry.
    /// </summary>
    [Collection("Service")]
    public class ServiceJobsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "servicejobs-" + Guid.NewGuid().ToString("N"));
        private readonly string previousFolder = Directory.GetCurrentDirectory();
        private readonly string hostsFile;
        private object service;

        public ServiceJobsTests()
        {
            hostsFile = Path.Combine(folder, nj.ResourceStrings.HostsFileRelativePath());
            Directory.CreateDirectory(Path.GetDirectoryName(hostsFile));
            File.WriteAllText(hostsFile, "127.0.0.1 agent-test" + Environment.NewLine);
            Directory.SetCurrentDirectory(folder);
            string settingsFile = Path.Combine(Path.GetDirectoryName(typeof(ListenerConfig).Assembly.Location), nj.ResourceStrings.Bo());
            string shippedFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nj.ResourceStrings.Bo());
            if (settingsFile != shippedFile)
                File.Copy(shippedFile, settingsFile, true);
            SettingsStore.Load();
            // A start elsewhere without a hosts file clears this flag for the whole process.
            typeof(ListenerConfig).GetProperty("HostsEntryAdded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
        }

        public void Dispose()
        {
            if (service != null)
                Call("OnStop");
            // The update state lives in the machine's registry; a test that broke off leaves no
            // update under way for the next start.
            if (UpdateKey().GetValue(Desig_Log.AgentUpdateName)?.ToString() == Desig_Log.Started)
                UpdateKey().SetValue(Desig_Log.AgentUpdateName, Desig_Log.Completed);
            Directory.SetCurrentDirectory(previousFolder);
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// J8: `updateAgent` downloads the package named by its file URL into the update folder and
        /// marks the update started; the install script fails here (no PowerShell), so the next
        /// start finds the version unchanged and the next `startup` hears of the failed update,
        /// after which the update folder is cleared.
        /// </summary>
        [Fact]
        public async Task UpdateAgentDownloadsThePackageAndTheNextStartupReportsTheOutcome()
        {
            string package = Path.Combine(folder, "RHPMBSetup_1.0.0.1.msi");
            File.WriteAllText(package, "package");
            Start();
            using (var portal = await Portal())
            {
                Assert.NotNull(await ReceiveUntil(portal, "\"command\":\"startup\""));
                await Send(portal, "{\"command\":\"updateAgent\",\"installerName\":\"RHPMBSetup_1.0.0.1.msi\",\"updateVersion\":\"1.0.0.1\",\"downloadUrl\":\"" + new Uri(package).AbsoluteUri + "\"}");
                string downloaded = Path.Combine(CoreCommon.GetInstallFolder(), "RHPMBSetup_1.0.0.1.msi");
                await WaitFor(() => File.Exists(downloaded) && UpdateKey().GetValue(Desig_Log.AgentUpdateName)?.ToString() == Desig_Log.Started);
                Assert.Equal("package", File.ReadAllText(downloaded));
            }
            Call("OnStop");
            Start();
            using (var portal = await Portal())
            {
                Assert.Contains("\"status\":\"update\"", await ReceiveUntil(portal, "SendUpdateStatus"));
            }
            await WaitFor(() => SettingsStore.GetSettings().AgentUpdateStatus == string.Empty && !Directory.Exists(CoreCommon.GetInstallFolder()));
        }

        /// <summary>
        /// A started update whose recorded version differs from the running one is completed once:
        /// the check at start records it and a second start finds no update under way.
        /// </summary>
        [Fact]
        public void CheckAgentVersionCompletesAChangedVersionOnce()
        {
            RegistryKey key = UpdateKey();
            key.SetValue(Desig_Log.AgentUpdateStatusName, "0.9.0.0");
            key.SetValue(Desig_Log.AgentUpdateName, Desig_Log.Started);
            AgentUpdater.CheckAgentVersion();
            Assert.Equal(Desig_Log.AgentUpdateSucceeded, SettingsStore.GetSettings().AgentUpdateStatus);
            Assert.Equal("0.9.0.0", SettingsStore.GetSettings().PreviousAgentVersion);
            Assert.Equal(Desig_Log.Completed, UpdateKey().GetValue(Desig_Log.AgentUpdateName));
            SettingsStore.GetSettings().AgentUpdateStatus = string.Empty;
            AgentUpdater.CheckAgentVersion();
            Assert.Equal(string.Empty, SettingsStore.GetSettings().AgentUpdateStatus);
        }

        /// <summary>
        /// An update message outside the rules (installer name, version, link scheme) is answered
        /// with an error and nothing is downloaded.
        /// </summary>
        [Fact]
        public async Task UpdateAgentRejectsAMessageOutsideTheRules()
        {
            Start();
            using (var portal = await Portal())
            {
                foreach (string fields in new[]
                {
                    "\"installerName\":\"setup.msi\",\"updateVersion\":\"1.0.0.1\",\"downloadUrl\":\"file:///tmp/setup.msi\"",
                    "\"installerName\":\"RHPMBSetup_1.0.0.1.msi\",\"updateVersion\":\"1.0\",\"downloadUrl\":\"file:///tmp/setup.msi\"",
                    "\"installerName\":\"RHPMBSetup_1.0.0.1.msi\",\"updateVersion\":\"1.0.0.1\",\"downloadUrl\":\"ftp://127.0.0.1/setup.msi\""
                })
                {
                    await Send(portal, "{\"command\":\"updateAgent\"," + fields + "}");
                    Assert.Contains("Update message failed to meet the validation criteria.", await ReceiveUntil(portal, "\"command\":\"error\""));
                }
            }
            Assert.False(Directory.Exists(CoreCommon.GetInstallFolder()));
        }

        /// <summary>
        /// J9: the certificate is downloaded from WssCertLocation; one that does not load or
        /// verify leaves the plain websocket host. The hosts entry is written once over two starts.
        /// </summary>
        [Fact]
        public async Task CertificateIsDownloadedAndTheHostsEntryWrittenOnce()
        {
            byte[] certificate = Encoding.ASCII.GetBytes("not a certificate");
            File.WriteAllBytes(Path.Combine(folder, SettingsStore.GetSettings().WssCertLocation), certificate);
            Start();
            var downloader = (CertificateDownloader)typeof(ListenerConfig).GetField("certificateDownloader", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            Assert.Equal(certificate, downloader.GetCertificateBytes());
            using (var portal = await Portal())
                Assert.Equal(WebSocketState.Open, portal.State);
            Call("OnStop");
            Start();
            Assert.Single(File.ReadAllLines(hostsFile), line => line.Contains(SettingsStore.GetSettings().HostFileWebsocketsAddition));
        }

        /// <summary>
        /// J10: network availability and an interface missing from the start-up snapshot are
        /// logged; the network list (Windows COM) fails here and must not end the service.
        /// </summary>
        [Fact]
        public async Task NetworkChangesAreLogged()
        {
            Start();
            int first = LogCount();
            var available = (NetworkAvailabilityEventArgs)Activator.CreateInstance(typeof(NetworkAvailabilityEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { true }, null);
            await Task.Run(() => Call("OnNetworkAvailabilityChanged", null, available));
            var known = (List<NetworkInterface>)typeof(ListenerConfig).GetProperty("KnownNetworkInterfaces", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string removed = known[0].Name;
            known.RemoveAt(0);
            await Task.Run(() => Call("OnNetworkAddressChanged", null, EventArgs.Empty));
            string[] logged = LoggedSince(first);
            Assert.Contains(logged, message => message.StartsWith(nj.ResourceStrings.NetworkAvailable()));
            Assert.Contains(logged, message => message.StartsWith(nj.ResourceStrings.InterfaceChangesHeader()) && message.Contains(removed));
        }

        /// <summary>
        /// J11: a lock closes the session's portal connection and turns new ones away until the
        /// unlock; suspend stops the hosts and resume restarts the service through RestartService
        /// (its command runs a stand-in cmd.exe here).
        /// </summary>
        [Fact]
        public async Task SessionAndPowerEventsStopAndRestart()
        {
            Start();
            int session = ClientIdResolver.a().First();
            using (var portal = await Portal())
            {
                Assert.NotNull(await ReceiveUntil(portal, "\"command\":\"startup\""));
                Call("OnSessionChange", Describe("SessionLock", session));
                Assert.True((bool)Call("IsSessionLocked", session));
                Assert.Null(await ReceiveUntil(portal, "\"command\":\"startup\""));
            }
            using (var portal = await Portal(false))
                Assert.Null(await ReceiveUntil(portal, "\"command\":\"startup\""));
            Call("OnSessionChange", Describe("SessionUnlock", session));
            Assert.False((bool)Call("IsSessionLocked", session));
            using (var portal = await Portal())
                Assert.NotNull(await ReceiveUntil(portal, "\"command\":\"startup\""));

            Call("OnPowerEvent", ServiceValue("PowerBroadcastStatus", "Suspend"));
            await Assert.ThrowsAnyAsync<Exception>(() => Portal(false));
            string path = Environment.GetEnvironmentVariable("PATH");
            File.WriteAllText(Path.Combine(folder, "cmd.exe"), "#!/bin/sh\necho \"$@\" > \"" + Path.Combine(folder, "restart.txt") + "\"\n");
            Run("chmod", "+x " + Path.Combine(folder, "cmd.exe")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
            try
            {
                Call("OnPowerEvent", ServiceValue("PowerBroadcastStatus", "ResumeSuspend"));
                await WaitFor(() => File.Exists(Path.Combine(folder, "restart.txt")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            string restart = nj.ResourceStrings.RestartArgumentsPrefix() + SettingsStore.GetSettings().ServiceId + nj.ResourceStrings.RestartArgumentsMiddle() + SettingsStore.GetSettings().ServiceId + nj.ResourceStrings.RestartArgumentsSuffix();
            Assert.Equal(restart.Replace("\"", string.Empty), File.ReadAllText(Path.Combine(folder, "restart.txt")).Trim());
        }

        /// <summary>
        /// J12: the watched payment program starting takes the terminal from the open session (the
        /// portal hears it disconnected), and its stopping makes the listener open one again (the
        /// portal hears it online, or why it could not be).
        /// </summary>
        [Fact]
        public async Task WatchedProgramStartAndStopReachThePaymentListener()
        {
            string script = Path.Combine(folder, "terminal.txt");
            File.WriteAllLines(script, new[]
            {
                "var " + Localization.StringTable.CachedText1() + " Terminal",
                "var " + Localization.StringTable.CachedText2() + " Application",
                "param PARAM_ACTION " + Localization.StringTable.CachedText89(),
                "param PARAM_REQUEST_RESULT " + Localization.StringTable.CachedText89(),
                "config " + Localization.StringTable.CachedText105() + " " + Localization.StringTable.CachedText89() + " " + new string('0', 25) + Localization.StringTable.CachedText87()
            });
            string previousScript = Environment.GetEnvironmentVariable("RBA_CARD_SCRIPT");
            Environment.SetEnvironmentVariable("RBA_CARD_SCRIPT", script);
            try
            {
                Start();
                var listener = (PaymentListener)typeof(ListenerConfig).GetField("paymentListener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
                var session = new TerminalSession(listener, "Terminal", Localization.StringTable.CachedText26() + "1");
                session.Connect();
                typeof(PaymentListener).GetField("activeSession", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(listener, session);
                Assert.True(listener.IsConnected());
                string program = Path.Combine(folder, nj.ResourceStrings.WatchedProcessName());
                File.Copy("/bin/sleep", program);
                Run("chmod", "+x " + program).WaitForExit();
                using (var portal = await Portal(false))
                using (Process watched = Run(program, "30"))
                {
                    Assert.NotNull(await ReceiveUntil(portal, "\"command\":\"disconnected\""));
                    Assert.False(listener.IsConnected());
                    watched.Kill();
                    Assert.Matches("\"command\":\"(online|exception)\"", await ReceiveUntil(portal, "\"command\""));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("RBA_CARD_SCRIPT", previousScript);
            }
        }

        private void Start()
        {
            service = Activator.CreateInstance(typeof(ListenerConfig), true);
            Call("OnStart", new object[] { new string[0] });
        }

        private object Call(string method, params object[] arguments)
        {
            return typeof(ListenerConfig).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, arguments);
        }

        private static Process Run(string program, string arguments)
        {
            return Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
        }

        /// <summary>
        /// The service controller's arguments, from System.ServiceProcess (which the tests do not
        /// reference); SessionChangeDescription has only an internal constructor.
        /// </summary>
        private static object ServiceValue(string type, string name)
        {
            return Enum.Parse(typeof(ListenerConfig).BaseType.Assembly.GetType("System.ServiceProcess." + type), name);
        }

        private static object Describe(string reason, int session)
        {
            Type type = typeof(ListenerConfig).BaseType.Assembly.GetType("System.ServiceProcess.SessionChangeDescription");
            return Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { ServiceValue("SessionChangeReason", reason), session }, null);
        }

        private static RegistryKey UpdateKey()
        {
            return Registry.LocalMachine.CreateSubKey(Desig_Log.SubKeyName);
        }

        /// <summary>
        /// A portal connection on the service's port; by default it sends `startup` first.
        /// </summary>
        private static async Task<ClientWebSocket> Portal(bool startup = true)
        {
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri("ws://127.0.0.1:" + SettingsStore.GetSettings().CoreListeningPort), CancellationToken.None);
            if (startup)
                await Send(socket, "{\"command\":\"startup\",\"session_id\":\"" + Guid.NewGuid() + "\"}");
            return socket;
        }

        private static Task Send(ClientWebSocket socket, string message)
        {
            return socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>
        /// Reads the portal's messages until one holds the given text; null when the service closes
        /// the connection first, and throws when nothing comes within 30 seconds.
        /// </summary>
        private static async Task<string> ReceiveUntil(ClientWebSocket socket, string text)
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                while (true)
                {
                    var buffer = new byte[65536];
                    WebSocketReceiveResult result;
                    try
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
                    }
                    catch (WebSocketException)
                    {
                        return null;
                    }
                    if (result.MessageType == WebSocketMessageType.Close)
                        return null;
                    string message = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    if (message.Contains(text))
                        return message;
                }
            }
        }

        private static async Task WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                await Task.Delay(100);
            Assert.True(condition());
        }

        private static EventLog ServiceLog()
        {
            return new EventLog(EventLog.LogNameFromSourceName(AppDomain.CurrentDomain.FriendlyName, "."));
        }

        private static int LogCount()
        {
            using (EventLog log = ServiceLog())
                return log.Entries.Count;
        }

        /// <summary>
        /// The messages logged from the given entry on; an entry that another thread is still
        /// writing does not read yet and is left out.
        /// </summary>
        private static string[] LoggedSince(int first)
        {
            var messages = new List<string>();
            using (EventLog log = ServiceLog())
            {
                for (int i = first; i < log.Entries.Count; i++)
                {
                    try { messages.Add(log.Entries[i].Message); } catch (Exception) { }
                }
            }
            return messages.ToArray();
        }
    }
}
