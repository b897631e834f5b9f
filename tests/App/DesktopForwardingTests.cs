using System;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Agent;
using App.Data;
using Core.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// The desktop helper as the running service launches it (DesktopInterface.exe beside Agent),
    /// and the portal's desktop commands forwarded to it through ProcessSocketHandler.
    /// </summary>
    [Collection("Service")]
    public class DesktopForwardingTests
    {
        [Fact]
        public void TheServiceLaunchesTheSessionHelperAndItRegisters()
        {
            var service = Start();
            try
            {
                Assert.True(HelperRegistered(service));
            }
            finally
            {
                Call(service, "OnStop");
            }
        }

        /// <summary>
        /// The helper's window script fails here (no user32), so it answers failed; the answer
        /// still carries the portal connection's id and reaches that connection.
        /// </summary>
        [Fact]
        public async Task APortalCommandReachesTheHelperAndItsReplyComesBack()
        {
            var service = Start();
            try
            {
                Assert.True(HelperRegistered(service));
                using (var portal = new ClientWebSocket())
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    await portal.ConnectAsync(new Uri("ws://127.0.0.1:" + SettingsStore.GetSettings().CoreListeningPort), timeout.Token);
                    var command = Encoding.UTF8.GetBytes("{\"command\":\"interfaceScripts\",\"scripts\":[{\"formName\":\"Ledger\",\"interfaceCommand\":\"{ENTER}\"}]}");
                    await portal.SendAsync(new ArraySegment<byte>(command), WebSocketMessageType.Text, true, timeout.Token);

                    var buffer = new byte[4096];
                    var received = await portal.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
                    var reply = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count));
                    Assert.Equal("interfacePM", (string)reply["command"]);
                    Assert.False((bool)reply["success"]);
                    Assert.NotNull((Guid?)reply["Id"]);
                }
            }
            finally
            {
                Call(service, "OnStop");
            }
        }

        /// <summary>
        /// The service's start as ServiceStartTests takes it, on the plain settings file beside
        /// the Agent assembly actually loaded.
        /// </summary>
        private static ListenerConfig Start()
        {
            string settingsFile = Path.Combine(Path.GetDirectoryName(typeof(ListenerConfig).Assembly.Location), nj.ResourceStrings.Bo());
            string shippedFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nj.ResourceStrings.Bo());
            if (settingsFile != shippedFile)
                File.Copy(shippedFile, settingsFile, true);
            SettingsStore.Load();
            var service = (ListenerConfig)Activator.CreateInstance(typeof(ListenerConfig), true);
            Call(service, "OnStart", new object[] { new string[0] });
            return service;
        }

        /// <summary>
        /// Waits up to 30 s for the console session's helper to be filed as DesktopInterface.
        /// </summary>
        private static bool HelperRegistered(ListenerConfig service)
        {
            var handler = typeof(ListenerConfig).GetField("processSocketHandler", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);
            var table = (ProcessTable)typeof(ProcessSocketHandler).GetField("connectionManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(handler);
            for (int i = 0; i < 300 && table.FindConnection(ClientIdResolver.A(), RelatedProcessType.DesktopInterface) == null; i++)
                Thread.Sleep(100);
            return table.FindConnection(ClientIdResolver.A(), RelatedProcessType.DesktopInterface) != null;
        }

        private static void Call(ListenerConfig service, string method, params object[] arguments)
        {
            typeof(ListenerConfig).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, arguments);
        }
    }
}
