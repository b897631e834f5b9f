using System;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Agent;
using Common.Encryption;
using Xunit;

namespace Tests.Service
{
    [Collection("Service")]
    public class ServiceStartTests
    {
        /// <summary>
        /// The service's own start path: the plain settings file beside Agent.exe is encrypted in
        /// place and read back, OnStart opens both websocket hosts on the configured ports, and
        /// OnStop closes them again.
        /// </summary>
        [Fact]
        public async Task StartOpensBothHostsOnTheEncryptedSettings()
        {
            // The runner may load Agent from a shadow copy; the plain file shipped in the output
            // goes beside the assembly actually loaded.
            string settingsFile = Path.Combine(Path.GetDirectoryName(typeof(ListenerConfig).Assembly.Location), nj.ResourceStrings.Bo());
            string shippedFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nj.ResourceStrings.Bo());
            if (settingsFile != shippedFile)
                File.Copy(shippedFile, settingsFile, true);
            Assert.False(Encryption.IsFileRhEncrypted(settingsFile));
            SettingsStore.Load();
            Assert.True(Encryption.IsFileRhEncrypted(settingsFile));

            var service = (ListenerConfig)Activator.CreateInstance(typeof(ListenerConfig), true);
            Call(service, "OnStart", new object[] { new string[0] });
            try
            {
                foreach (string port in new[] { SettingsStore.GetSettings().CoreListeningPort, SettingsStore.GetSettings().InterProgramCommunicationsListeningPort })
                {
                    using (var socket = new ClientWebSocket())
                    {
                        await socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port), CancellationToken.None);
                        Assert.Equal(WebSocketState.Open, socket.State);
                    }
                }
            }
            finally
            {
                Call(service, "OnStop", new object[0]);
            }
            using (var socket = new ClientWebSocket())
            {
                await Assert.ThrowsAnyAsync<Exception>(() => socket.ConnectAsync(new Uri("ws://127.0.0.1:" + SettingsStore.GetSettings().CoreListeningPort), CancellationToken.None));
            }
        }

        private static void Call(ListenerConfig service, string method, object[] arguments)
        {
            typeof(ListenerConfig).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, arguments);
        }
    }
}
