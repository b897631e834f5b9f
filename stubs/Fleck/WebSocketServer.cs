// Stands in for Fleck's WebSocketServer (stubs/Fleck replaces the Fleck websocket server library):
// it listens on the location's address (a host name: its first IPv4 address) and port (ws://
// plain, wss:// through SslStream with Certificate) and hands each client to a WebSocketConnection.
namespace Fleck
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Authentication;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;

    public class WebSocketServer : IDisposable
    {
        private readonly Uri location;
        private readonly IPAddress address;
        private Action<IWebSocketConnection> config;

        public WebSocketServer(string location)
        {
            this.location = new Uri(location);
            address = IPAddress.TryParse(this.location.Host.Trim('[', ']'), out var parsed) ? parsed
                : Dns.GetHostAddresses(this.location.Host).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
            ListenerSocket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        }

        public Socket ListenerSocket { get; private set; }
        public X509Certificate2 Certificate { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; }
        public bool RestartAfterListenError { get; set; }

        public void Start(Action<IWebSocketConnection> config)
        {
            ListenerSocket.Bind(new IPEndPoint(address, location.Port));
            ListenerSocket.Listen(100);
            FleckLog.Info("Server started at " + location);
            if (location.Scheme == "wss" && Certificate == null)
            {
                FleckLog.Error("Scheme cannot be 'wss' without a Certificate");
                return;
            }
            this.config = config;
            ListenForClients(ListenerSocket);
        }

        public void Dispose()
        {
            ListenerSocket.Dispose();
        }

        private async void ListenForClients(Socket listener)
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = await Task.Factory.FromAsync(listener.BeginAccept, listener.EndAccept, null);
                }
                catch (Exception e)
                {
                    if (IsClosed(listener))
                    {
                        return;
                    }
                    FleckLog.Error("Listener socket is closed", e);
                    if (RestartAfterListenError)
                    {
                        Restart();
                    }
                    return;
                }
                client.NoDelay = listener.NoDelay;
                var ignored = Task.Run(() => Serve(client));
            }
        }

        private void Restart()
        {
            FleckLog.Info("Listener socket restarting");
            try
            {
                ListenerSocket.Dispose();
                ListenerSocket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                Start(config);
                FleckLog.Info("Listener socket restarted");
            }
            catch (Exception ex)
            {
                FleckLog.Error("Listener could not be restarted", ex);
            }
        }

        private async Task Serve(Socket client)
        {
            Stream stream = new NetworkStream(client, true);
            if (location.Scheme == "wss")
            {
                var ssl = new SslStream(stream, false);
                try
                {
                    await ssl.AuthenticateAsServerAsync(Certificate, false, EnabledSslProtocols, false);
                }
                catch (Exception e)
                {
                    FleckLog.Warn("Failed to Authenticate", e);
                    ssl.Dispose();
                    return;
                }
                stream = ssl;
            }
            await new WebSocketConnection(client, stream).Run(config);
        }

        /// <summary>
        /// A listener closed by its owner (ListenerSocket.Close or Dispose) ends the accept loop
        /// quietly; only other failures are listen errors.
        /// </summary>
        private static bool IsClosed(Socket listener)
        {
            try
            {
                return listener.LocalEndPoint == null;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
        }
    }
}
