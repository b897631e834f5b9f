// Stands in for Fleck's WebSocketConnection (stubs/Fleck replaces the Fleck websocket server library):
// it answers the client's opening handshake, then hands the framing to
// System.Net.WebSockets.WebSocketProtocol and raises the callbacks as Fleck does.
namespace Fleck
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Net.WebSockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    internal class WebSocketConnection : IWebSocketConnection
    {
        private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly Socket socket;
        private readonly Stream stream;
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private WebSocket webSocket;
        private volatile bool closing;
        private int closed;

        public WebSocketConnection(Socket socket, Stream stream)
        {
            this.socket = socket;
            this.stream = stream;
            var remote = (IPEndPoint)socket.RemoteEndPoint;
            ConnectionInfo = new WebSocketConnectionInfo { ClientIpAddress = remote.Address.ToString(), ClientPort = remote.Port };
        }

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = x => { };
        public Action<byte[]> OnBinary { get; set; } = x => { };
        // Pings are answered, and pongs taken, inside WebSocketProtocol: these two are never raised.
        public Action<byte[]> OnPing { get; set; } = x => { };
        public Action<byte[]> OnPong { get; set; } = x => { };
        public Action<Exception> OnError { get; set; } = x => { };
        public WebSocketConnectionInfo ConnectionInfo { get; }

        public bool IsAvailable => !closing && closed == 0 && socket.Connected;

        /// <summary>
        /// Reads the handshake request; a valid one gets the callbacks set by initialize, the 101
        /// answer and OnOpen, then messages are read until either side closes.
        /// </summary>
        public async Task Run(Action<IWebSocketConnection> initialize)
        {
            string key;
            try
            {
                key = await ReadRequest();
            }
            catch (Exception e)
            {
                FleckLog.Debug("Failed to read the handshake request", e);
                key = null;
            }
            if (key == null)
            {
                await WriteAscii("HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n").ContinueWith(t => CloseStream());
                return;
            }
            initialize(this);
            string accept;
            using (var sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + HandshakeGuid)));
            }
            try
            {
                await WriteAscii("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            }
            catch (Exception e)
            {
                HandleReadError(e);
                return;
            }
            webSocket = WebSocketProtocol.CreateFromStream(stream, true, null, Timeout.InfiniteTimeSpan);
            OnOpen();
            await Receive();
        }

        public Task Send(string message)
        {
            if (!IsAvailable)
            {
                FleckLog.Warn("Data sent while closing or after close. Ignoring.");
                return Task.FromResult(0);
            }
            return SendFrame(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text);
        }

        public void Close()
        {
            if (!IsAvailable)
            {
                return;
            }
            closing = true;
            Task.Run(async () =>
            {
                await sendLock.WaitAsync();
                try
                {
                    await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                }
                catch (Exception e)
                {
                    FleckLog.Debug("Failed to send the close frame", e);
                }
                finally
                {
                    sendLock.Release();
                }
                CloseSocket();
            });
        }

        private async Task SendFrame(byte[] bytes, WebSocketMessageType type)
        {
            await sendLock.WaitAsync();
            try
            {
                await webSocket.SendAsync(new ArraySegment<byte>(bytes), type, true, CancellationToken.None);
            }
            catch (Exception e)
            {
                FleckLog.Info("Failed to send. Disconnecting.", e);
                CloseSocket();
            }
            finally
            {
                sendLock.Release();
            }
        }

        private async Task Receive()
        {
            var buffer = new byte[4096];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Close();
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    var bytes = message.ToArray();
                    message.SetLength(0);
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        OnMessage(Encoding.UTF8.GetString(bytes));
                    }
                    else
                    {
                        OnBinary(bytes);
                    }
                }
            }
            catch (Exception e)
            {
                HandleReadError(e);
            }
        }

        /// <summary>
        /// As Fleck: a peer that goes away without a close frame only closes the connection; any
        /// other read failure is reported to OnError before the connection closes.
        /// </summary>
        private void HandleReadError(Exception e)
        {
            if (closing || closed != 0)
            {
                return;
            }
            var socketError = e as WebSocketException;
            if (socketError == null || socketError.WebSocketErrorCode != WebSocketError.ConnectionClosedPrematurely)
            {
                OnError(e);
            }
            CloseSocket();
        }

        private void CloseSocket()
        {
            closing = true;
            if (Interlocked.Exchange(ref closed, 1) != 0)
            {
                return;
            }
            OnClose();
            CloseStream();
        }

        private void CloseStream()
        {
            webSocket?.Abort();
            stream.Dispose();
            socket.Close();
        }

        private async Task WriteAscii(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            await stream.WriteAsync(bytes, 0, bytes.Length);
            await stream.FlushAsync();
        }

        /// <summary>
        /// Reads the request line and headers byte by byte, so nothing after them is taken from
        /// the stream; returns the Sec-WebSocket-Key of a websocket upgrade request, else null.
        /// </summary>
        private async Task<string> ReadRequest()
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if (head.Length > 16384 || await stream.ReadAsync(one, 0, 1) == 0)
                {
                    return null;
                }
                head.Append((char)one[0]);
            }
            var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3 || requestLine[0] != "GET")
            {
                return null;
            }
            ConnectionInfo.Path = requestLine[1];
            for (var i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    ConnectionInfo.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }
            ConnectionInfo.Headers.TryGetValue("Upgrade", out var upgrade);
            ConnectionInfo.Headers.TryGetValue("Sec-WebSocket-Key", out var key);
            return string.Equals(upgrade, "websocket", StringComparison.OrdinalIgnoreCase) ? key : null;
        }
    }
}
