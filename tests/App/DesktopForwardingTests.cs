extern alias automation;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Agent;
using App.Data;
using automation::App.Strings;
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
        /// No window has the script's title, so the helper answers failed; the answer still
        /// carries the portal connection's id and reaches that connection.
        /// </summary>
        [Fact]
        public async Task APortalCommandReachesTheHelperAndItsReplyComesBack()
        {
            var reply = await Exchange("{\"command\":\"interfaceScripts\",\"scripts\":[{\"formName\":\"Ledger\",\"interfaceCommand\":\"{ENTER}\"}]}");

            Assert.Equal("interfacePM", (string)reply["command"]);
            Assert.False((bool)reply["success"]);
            Assert.NotNull((Guid?)reply["Id"]);
        }

        /// <summary>
        /// J20: the script types text and then a key (Backspace) into the practice program's
        /// window, through the desktop stand-in.
        /// </summary>
        [Fact]
        public async Task AScriptTypesTextAndAKeyIntoTheWindow()
        {
            using (var window = new PracticeWindow(string.Empty))
            {
                var script = "Smith" + StringTable.GetText94() + StringTable.GetText80();
                var reply = await Exchange("{\"command\":\"interfaceScripts\",\"scripts\":[{\"formName\":\"" + window.Title + "\",\"interfaceCommand\":\"" + script + "\"}]}");

                Assert.True((bool)reply["success"]);
                Assert.Equal("Smit", window.FieldText);
            }
        }

        /// <summary>
        /// J21: the script selects the field and copies it; the copied text is the answer's data.
        /// </summary>
        [Fact]
        public async Task AFetchScriptCopiesTheFieldIntoTheAnswer()
        {
            using (var window = new PracticeWindow("Ann Lee"))
            {
                var script = StringTable.GetText116() + StringTable.GetText80() + StringTable.GetText134() + StringTable.GetText80();
                var reply = await Exchange("{\"command\":\"fetchData\",\"scripts\":[{\"formName\":\"" + window.Title + "\",\"fieldName\":\"patient\",\"fetchCommand\":\"" + script + "\"}]}");

                Assert.True((bool)reply["success"]);
                Assert.Equal("Ann Lee", (string)reply["data"]["patient"]);
            }
        }

        /// <summary>
        /// J22: the window is minimized and then shown again by its title.
        /// </summary>
        [Fact]
        public async Task TheWindowIsMinimizedAndShownAgain()
        {
            using (var window = new PracticeWindow(string.Empty))
            {
                await Converse(async send =>
                {
                    Assert.True((bool)(await send("{\"command\":\"minimizeWindow\",\"windowTitle\":\"" + window.Title + "\"}"))["success"]);
                    Assert.True(window.Reaches(FormWindowState.Minimized));
                    Assert.True((bool)(await send("{\"command\":\"maximizeWindow\",\"windowTitle\":\"" + window.Title + "\"}"))["success"]);
                    Assert.True(window.Reaches(FormWindowState.Normal));
                });
            }
        }

        private static async Task<JObject> Exchange(string command)
        {
            JObject reply = null;
            await Converse(async send => reply = await send(command));
            return reply;
        }

        /// <summary>
        /// Starts the service, waits for its helper, and gives the conversation a portal
        /// connection's send: each command's reply is the next message that comes back.
        /// </summary>
        private static async Task Converse(Func<Func<string, Task<JObject>>, Task> conversation)
        {
            var service = Start();
            try
            {
                Assert.True(HelperRegistered(service));
                using (var portal = new ClientWebSocket())
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                {
                    await portal.ConnectAsync(new Uri("ws://127.0.0.1:" + SettingsStore.GetSettings().CoreListeningPort), timeout.Token);
                    await conversation(async command =>
                    {
                        await portal.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(command)), WebSocketMessageType.Text, true, timeout.Token);
                        var buffer = new byte[4096];
                        var received = await portal.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
                        return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count));
                    });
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

    /// <summary>
    /// The practice program's stand-in: a window with one text box, on a thread of its own, under
    /// a title that no other window has.
    /// </summary>
    internal sealed class PracticeWindow : IDisposable
    {
        private readonly Thread thread;
        private Form form;
        private TextBox textBox;

        public PracticeWindow(string text)
        {
            Title = "Ledger " + Guid.NewGuid().ToString("N");
            var shown = new ManualResetEventSlim();
            thread = new Thread(() =>
            {
                form = new Form { Text = Title };
                textBox = new TextBox { Dock = DockStyle.Top, Text = text };
                form.Controls.Add(textBox);
                form.Shown += (sender, arguments) => shown.Set();
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            shown.Wait(TimeSpan.FromSeconds(30));
        }

        public string Title { get; }

        public string FieldText => (string)form.Invoke(new Func<string>(() => textBox.Text));

        /// <summary>
        /// Waits up to 5 s for the window to be in the state.
        /// </summary>
        public bool Reaches(FormWindowState state)
        {
            Func<FormWindowState> current = () => (FormWindowState)form.Invoke(new Func<FormWindowState>(() => form.WindowState));
            for (int i = 0; i < 50 && current() != state; i++)
                Thread.Sleep(100);
            return current() == state;
        }

        public void Dispose()
        {
            form.Invoke(new Action(form.Close));
            thread.Join();
        }
    }
}
