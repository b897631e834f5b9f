using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Agent;
using Common.Encryption;
using Core.Utilities;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// The portal's commands (J2-J6) from a websocket client in the portal's place, through the
    /// started service's WebSocketService, PaymentListener and TerminalSession, to TerminalLibrary on
    /// the terminal stand-in playing the card scripts under Scripts/ (and tests/Codec/Scripts/).
    /// </summary>
    [Collection("Service")]
    public class PortalCommandTests : IClassFixture<PortalCommandTests.RunningService>, IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own portal connection.
        /// </summary>
        private readonly ClientWebSocket portal = new ClientWebSocket();
        private readonly List<JObject> received = new List<JObject>();
        /// <summary>
        /// GetTempFileName creates the file, empty.
        /// </summary>
        private readonly string script = Path.GetTempFileName();

        public PortalCommandTests(RunningService service)
        {
            portal.ConnectAsync(new Uri("ws://127.0.0.1:" + SettingsStore.GetSettings().CoreListeningPort), CancellationToken.None).Wait();
            // Runs for the life of the connection, filling received.
            Task.Run(Receive);
        }

        public void Dispose()
        {
            // The next test's terminal starts from its own card script.
            Send(new { command = "disconnect" });
            // Either answer to the disconnect ends the wait.
            Expect(m => (string)m["command"] == "disconnected" || (string)m["triggeringCommand"] == "disconnect");
            // Closing makes the pending ReceiveAsync throw, which ends Receive.
            portal.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
            File.Delete(script);
        }

        [Fact]
        public void StartupAnswersWithVersionIdentifierAndUpdateStatus()
        {
            // With the current version recorded and the status "completed", startup is expected to
            // send mandatoryAgentUpdate and clear the status.
            SettingsStore.GetSettings().PreviousAgentVersion = CoreCommon.GetAssemblyVersion();
            SettingsStore.GetSettings().AgentUpdateStatus = "completed";
            string identifier = Guid.NewGuid().ToString();
            // Writes under HKLM, so the test needs rights to that key. The value is expected back
            // as agentIdentifier.
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\Ingenico\\Next Gen POS Services").SetValue("UniqueId", identifier);

            Send(new { command = "startup", session_id = Guid.NewGuid().ToString() });

            // Expect matches wherever a message sits in received, so these answers may arrive in
            // any order.
            JObject startup = Expect("startup");
            Assert.Equal(CoreCommon.GetAssemblyVersion(), (string)startup["version"]);
            Assert.Equal(identifier, (string)startup["agentIdentifier"]);
            Assert.Equal("mandatoryAgentUpdate", (string)Expect("userEvent")["data"]["status"]);
            Expect("log", "startup");
            Assert.Equal(string.Empty, SettingsStore.GetSettings().AgentUpdateStatus);
        }

        [Fact]
        public void TerminalControlCommandsReachTheTerminal()
        {
            Script("App/Scripts/terminal.txt");
            Send(new { command = "connect" });
            JObject online = Expect("online");
            Assert.Equal("Ingenico Lane3000", (string)online["terminalMfrModel"]);
            Assert.Equal(SettingsStore.GetSettings().TerminalComPort, (string)online["connection"]);

            Send(new { command = "enableDebug", allowRetry = false });
            Expect("online");
            Expect("log", "enableDebug");
            Send(new { command = "restartTcpServer", delay = 0, allowRetry = false });
            Expect("log", "restartTcpServer");
            Send(new { command = "logs" });
            Expect("log", "logs");
            Send(new { command = "lastTransaction" });
            Expect("log", "lastTransaction");
            Send(new { command = "restartComputer" });
            Expect("disconnected");
            Assert.Equal("Ingenico Lane3000 Computer restart has been initiated.", (string)Expect("log", "restartComputer")["description"]);
        }

        [Fact]
        public void SwipedCardPaymentIsApprovedWithTheSignature()
        {
            Pay("Codec/Scripts/swipe.txt", "Codec/Scripts/signature.txt");
            JObject request = Expect("authRequested");
            // The amount and the merchant account code echo what Pay sent with showCardImage.
            Assert.Equal(new[] { "JOHN", "DOE", "1225", "12.50", "M1", "12345678" }, new[] { "cardFirstName", "cardLastName", "expirationDate", "amount", "merchantAccountCode", "deviceSerial" }.Select(field => (string)request[field]));

            // Response code 0 leads to a signature request. The declined test's 5 leads to none.
            Send(new { command = "requestSignature", responseCode = 0, authorizationCode = "A1", authorizedAmount = "12.50", receiptTagData = "Terminal_Id:T9" });
            Expect("signatureRequested");
            JObject response = Expect("authResponse");
            Assert.NotEmpty((string)response["processingData"]["signatureBase64"]);
            Assert.Equal("4111111111111111", (string)response["processingData"]["cardNumber"]);
            Assert.Equal("A1", (string)response["transactionResponseData"]["authorizationCode"]);
            Expect("log", "requestSignature");

            Send(new { command = "forceRestartComputer" });
            // The forced restart after the approval reports the same card in a
            // gatewayErrorReceipt.
            Assert.Equal("4111111111111111", (string)Expect("gatewayErrorReceipt")["processingData"]["cardNumber"]);
            Expect("log", "forceRestartComputer");
        }

        [Fact]
        public void EngineLogsCaptureASignatureAlone()
        {
            Script("App/Scripts/terminal.txt", "Codec/Scripts/signature.txt");
            Send(new { command = "connect" });
            Expect("online");

            Send(new { command = "engineLogs", source = "portal" });
            JObject captured = Expect("signatureCaptured");
            Assert.Equal("portal", (string)captured["source"]);
            Assert.NotEmpty((string)captured["signature"]);
        }

        [Fact]
        public void ShowTextShowsTheTextOnTheTerminal()
        {
            Script("App/Scripts/terminal.txt");
            Send(new { command = "connect" });
            Expect("online");

            Send(new { command = "showText", message = "PLEASE WAIT", seconds = 1 });
            Assert.Contains("Showing data on display: PLEASE WAIT", (string)Expect("log", "showText")["description"]);
        }

        [Fact]
        public void DeclinedSwipeAsksForNoSignature()
        {
            Pay("Codec/Scripts/swipe.txt");
            Expect("authRequested");

            Send(new { command = "requestSignature", responseCode = 5 });
            Assert.Equal(string.Empty, (string)Expect("authResponse")["processingData"]["signatureBase64"]);
            // Nothing is removed from received except what Expect takes, so any signatureRequested
            // that had arrived would still be there.
            Assert.DoesNotContain(received, m => (string)m["command"] == "signatureRequested");
        }

        [Fact]
        public void ChipReadOfAStripeIsApprovedWithTheSignatureItAsksFor()
        {
            Pay("App/Scripts/chip-swiped.txt", "Codec/Scripts/signature.txt");
            Expect("authRequested");

            Send(new { command = "requestSignature", responseCode = 0 });
            Expect("signatureRequested");
            JObject response = Expect("authResponse");
            Assert.Equal("swiped", (string)response["processingData"]["processingEntryMode"]);
            Assert.NotEmpty((string)response["processingData"]["signatureBase64"]);
        }

        [Fact]
        public void RejectedAmountIsReportedWithItsStatus()
        {
            Pay("App/Scripts/amount-rejected.txt");
            Assert.Equal("amountRejected", (string)Expect("exception")["message"]);
        }

        [Fact]
        public void ChipDeclinedOfflineReportsTheCard()
        {
            Pay("App/Scripts/chip-declined.txt");

            JObject declined = Expect("offlineDecline");
            Assert.Equal(new[] { "4111111111111111", "1225", "chip" }, new[] { "cardNumber", "cardExpireMoYr", "processingEntryMode" }.Select(field => (string)declined["processingData"][field]));
            Assert.Equal("declined", (string)declined["transactionResponseData"]["transactionCode"]);
        }

        [Fact]
        public void UnknownCommandsMalformedFieldsAndAMissingTerminalGetErrors()
        {
            Send(new { command = "noSuchCommand" });
            Assert.Equal("Command not found noSuchCommand", (string)Expect("error", "noSuchCommand")["error"]);
            // A string where a number is expected must give an error, not a crash.
            Send(new { command = "restartTcpServer", delay = "soon" });
            Expect("error", "restartTcpServer");
            Send(new { command = "showText", message = "PLEASE WAIT" });
            // No connect was sent, so no terminal session exists.
            Assert.Equal("No terminal session is open.", (string)Expect("error", "showText")["error"]);
        }

        /// <summary>
        /// Opens the session with the portal's terms and amount; the card of the given script parts
        /// comes once the terminal shows the amount.
        /// </summary>
        private void Pay(params string[] card)
        {
            // The order matters: terminal start, then the amount, then the card read that follows
            // it.
            Script(new[] { "App/Scripts/terminal.txt", "App/Scripts/amount.txt" }.Concat(card).ToArray());
            Send(new { command = "connect" });
            Expect("online");
            Send(new { command = "showCardImage", transactionType = "sale", amount = "12.50", allowPartialAuth = false, merchantAccountCode = "M1" });
            Expect("log", "showCardImage");
            Send(new { command = "beginMaintenance", amount = "12.50" });
            Expect("log", "beginMaintenance");
        }

        /// <summary>
        /// Writes the terminal's card script from the given parts (paths under tests/); the terminal
        /// reads it when the portal connects it.
        /// </summary>
        private void Script(params string[] parts)
        {
            // Parts are joined with nothing between them, so each script must end with its own
            // line break.
            File.WriteAllText(script, string.Concat(parts.Select(part => File.ReadAllText(Path.Combine(TestsFolder(), part)))));
            // The terminal reads this variable when it is connected, so Script must run before
            // "connect".
            Environment.SetEnvironmentVariable("RBA_CARD_SCRIPT", script);
        }

        private static string TestsFolder([CallerFilePath] string source = "")
        {
            // CallerFilePath is this file's path at build time, tests/App/PortalCommandTests.cs.
            // Two levels up give tests, which must still be there at run time.
            return Path.GetDirectoryName(Path.GetDirectoryName(source));
        }

        private void Send(object message)
        {
            portal.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message))), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        private JObject Expect(string command, string triggeringCommand = null)
        {
            // A null triggeringCommand matches any.
            return Expect(m => (string)m["command"] == command && (triggeringCommand == null || (string)m["triggeringCommand"] == triggeringCommand));
        }

        /// <summary>
        /// Takes the first message received that matches, waiting for it up to 30 seconds.
        /// </summary>
        private JObject Expect(Func<JObject, bool> match)
        {
            lock (received)
            {
                JObject message;
                while ((message = received.FirstOrDefault(match)) == null)
                {
                    // Monitor.Wait releases the lock so Receive can add messages. Each new message
                    // restarts the 30 s.
                    Assert.True(Monitor.Wait(received, 30000), "Not received; received: " + string.Join(", ", received.Select(m => m["command"] + " " + m["triggeringCommand"])));
                }
                // Removed so a later Expect cannot take the same message again. Unmatched messages
                // stay for later calls.
                received.Remove(message);
                return message;
            }
        }

        private async Task Receive()
        {
            var buffer = new byte[8192];
            var text = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await portal.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    // Frames are gathered until the end of the message.
                    text.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    lock (received)
                    {
                        // JSON that is not an object is not kept, but waiters are still woken.
                        if (JToken.Parse(Encoding.UTF8.GetString(text.ToArray())) is JObject message)
                            received.Add(message);
                        Monitor.PulseAll(received);
                    }
                    text.SetLength(0);
                }
            }
            catch (Exception)
            {
                // The client closed.
            }
        }

        /// <summary>
        /// The service started as mono-service starts it, on the settings beside Agent.exe, and
        /// stopped after this class's tests; a plain settings file found there is put back plain.
        /// </summary>
        public sealed class RunningService : IDisposable
        {
            /// <summary>
            /// As a class fixture it is made once and shared by every test in the class.
            /// </summary>
            private static readonly string AgentFolder = Path.GetDirectoryName(typeof(ListenerConfig).Assembly.Location);
            private readonly string settingsFile = Path.Combine(AgentFolder, nj.ResourceStrings.Bo());
            private readonly ListenerConfig service;
            private readonly string plainSettings;

            public RunningService()
            {
                // The runner may load Agent from a shadow copy: the settings file goes beside it.
                if (!File.Exists(settingsFile))
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nj.ResourceStrings.Bo()), settingsFile);
                // Read before Load so a plain file can be written back on Dispose. An encrypted
                // file is left as it is found.
                plainSettings = Encryption.IsFileRhEncrypted(settingsFile) ? null : File.ReadAllText(settingsFile);
                SettingsStore.Load();
                service = (ListenerConfig)Activator.CreateInstance(typeof(ListenerConfig), true);
                Call("OnStart", new object[] { new string[0] });
            }

            public void Dispose()
            {
                // The service is stopped before the settings file is rewritten.
                Call("OnStop", new object[0]);
                if (plainSettings != null)
                    File.WriteAllText(settingsFile, plainSettings);
            }

            private void Call(string method, object[] arguments)
            {
                typeof(ListenerConfig).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, arguments);
            }
        }
    }
}
