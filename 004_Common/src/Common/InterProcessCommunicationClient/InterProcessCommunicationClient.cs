/*
 * Manages a single WebSocket connection for a WinForms application to a server given by two base
 * addresses and a port. Connect tries the secure address first and falls back to the plain one.
 * Each attempt rebuilds the shared _socket and waits briefly for it to run. Incoming frames go to
 * the subclass's WebSocketMessageHandler, and SendMessage sends objects as JSON. Once connected, a
 * disconnection routes to StopListening, which stops the socket and exits the application. Connect
 * must create the socket before SendMessage or StopListening can use it.
 */
namespace Common.InterProcessCommunicationClient
{
    using Newtonsoft.Json;
    using System;
    using System.Net;
    using System.Net.WebSockets;
    using System.Threading;
    using System.Threading.Tasks;
    using Common.JsonMessage;
    using Common.Log;
    using Strings;
    using System.Reactive.Linq;
    using System.Windows.Forms;
    using Websocket.Client;

    public abstract class InterProcessCommunicationClient
    {
        private readonly string _wssAddress;
        private readonly string _wsAddress;
        private readonly string _coreCommunicationPort;
        private WebsocketClient _socket;

        /// <summary>
        /// Setting ServicePointManager.SecurityProtocol changes a process-wide value, so
        /// constructing any subclass limits later connections made through it in the whole process
        /// to TLS 1.2 and 1.3.
        /// </summary>
        protected InterProcessCommunicationClient(string wssAddress, string wsAddress, string coreCommunicationPort)
        {
            _wssAddress = wssAddress;
            _wsAddress = wsAddress;
            _coreCommunicationPort = coreCommunicationPort;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        }

        public async Task<bool> Connect()
        {
            bool result;
            try
            {
                bool isSecure = await this.ConnectSecure();
                // The || short-circuits, so the plain address is tried only after the secure
                // attempt returns false; StartConnection disposes the failed secure socket before
                // building the plain one.
                result = isSecure || await this.ConnectPlain();
                if (!result)
                {
                    Log.WriteWarningLog(StringTable.GetString06());
                    return false;
                }

                // Subscribed only after success, on whichever socket survived; since
                // StartConnection disables reconnection, one disconnection ends the session
                // through StopListening and Application.Exit.
                _socket.DisconnectionHappened.Subscribe(StopListening);

                Log.WriteInfoLog(StringTable.GetString07() + (isSecure ? StringTable.GetString09() : StringTable.GetString08()) + StringTable.GetString10());
                return true;
            }
            catch (Exception e2)
            {
                // Exceptions reaching here, such as a Uri constructor failure on a malformed
                // address, are logged and reported as false instead of propagating; such a failure
                // on the secure URI also skips the plain attempt.
                Log.LogException(e2, StringTable.GetString11());
                result = false;
            }
            return result;
        }

        protected abstract void ShutdownHandler();

        /// <summary>
        /// The optional argument lets callers stop directly without a disconnection event; an empty
        /// close description is replaced by entry 00 in the log. _socket must already exist because
        /// IsClientConnected reads it without a null check, and if anything throws, the exception
        /// is logged and Application.Exit is skipped.
        /// </summary>
        public void StopListening(DisconnectionInfo info = null)
        {
            try
            {
                if (info != null)
                {
                    string message = String.IsNullOrEmpty(info.CloseStatusDescription) ? StringTable.GetString00() : info.CloseStatusDescription;
                    Log.WriteInfoLog(StringTable.GetString01() + message);
                }
                if (this.IsClientConnected())
                {
                    this._socket.Stop(WebSocketCloseStatus.NormalClosure, StringTable.GetString00());
                }
                Application.Exit();
            }
            catch (Exception e)
            {
                Log.LogException(e, StringTable.GetString02());
            }
        }

        /// <summary>
        /// Sends the message serialized with Newtonsoft.Json as a text frame. When the socket is
        /// not running the exception fires before the empty-payload check, so that check only
        /// matters on a running socket; both exceptions are caught here and only logged, so callers
        /// never see a failure.
        /// </summary>
        protected void SendMessage(JsonMessage message)
        {
            try
            {
                if (this.IsClientConnected())
                {
                    if (!string.IsNullOrEmpty(Newtonsoft.Json.JsonConvert.SerializeObject(message)))
                    {
                        this._socket.Send(Newtonsoft.Json.JsonConvert.SerializeObject(message));
                    }
                }
                else
                {
                    throw new Exception(StringTable.GetString03());
                }
                if (string.IsNullOrEmpty(Newtonsoft.Json.JsonConvert.SerializeObject(message)))
                {
                    throw new Exception(StringTable.GetString04());
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, StringTable.GetString05());
            }
        }

        /// <summary>
        /// Precondition: StartConnection has created a socket; before that _socket is null.
        /// </summary>
        private bool IsClientConnected()
        {
            return this._socket.IsRunning;
        }

        protected abstract void WebSocketMessageHandler(ResponseMessage responseMessage);

        /// <summary>
        /// The URI is the address and port joined by string table entry 19; the plain variant below
        /// is built the same way.
        /// </summary>
        private async Task<bool> ConnectSecure()
        {
            return await this.StartConnection(new Uri(_wssAddress + StringTable.GetString19() + _coreCommunicationPort));
        }

        private async Task<bool> ConnectPlain()
        {
            return await this.StartConnection(new Uri(_wsAddress + StringTable.GetString19() + _coreCommunicationPort));
        }

        /// <summary>
        /// Each call disposes the previous socket and subscribes the handler on a fresh one, so
        /// only the last attempt's client is live. Automatic reconnection and both timeouts are
        /// turned off, leaving retries and fallback to Connect.
        /// </summary>
        private async Task<bool> StartConnection(Uri uri)
        {
            bool result;
            // The scheme is compared with table entry 12 only to pick the label used in the log
            // lines below.
            bool isWss = uri.Scheme == StringTable.GetString12();
            try
            {
                if (this._socket != null)
                {
                    this._socket.Dispose();
                }
                this._socket = new WebsocketClient(uri);

                _socket.MessageReceived.Subscribe(WebSocketMessageHandler);
                this._socket.IsReconnectionEnabled = false;
                this._socket.ReconnectTimeout = null;
                this._socket.ErrorReconnectTimeout = null;

                // One 2000 ms budget covers starting the client and the whole polling loop; when
                // it runs out, Task.Delay throws OperationCanceledException and the attempt
                // reports false.
                CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(2000));
                try
                {
                    await Task.Run(Start, cts.Token);

                    // Polls up to 10 times at 50 ms, about 500 ms after Start returns. If Start
                    // itself took 1800 ms, only about 200 ms remain, so roughly four polls run
                    // before cancellation ends the loop.
                    int numberOfTimes = 0;
                    while (numberOfTimes < 10)
                    {
                        if (this.IsClientConnected())
                        {
                            Log.WriteInfoLog(StringTable.GetString13() + (isWss ? StringTable.GetString15() : StringTable.GetString14()) + StringTable.GetString10());
                            return true;
                        }

                        await Task.Delay(50, cts.Token);
                        numberOfTimes++;
                    }
                    Log.WriteWarningLog(StringTable.GetString16() + (isWss ? StringTable.GetString15() : StringTable.GetString14()) + StringTable.GetString10());
                    return false;
                }
                catch (System.OperationCanceledException)
                {
                    Log.WriteWarningLog(StringTable.GetString17() + (isWss ? StringTable.GetString15() : StringTable.GetString14()) + StringTable.GetString10());
                    return false;
                }
                finally
                {
                    if (cts != null)
                        ((IDisposable)cts).Dispose();
                }
            }
            catch (Exception e)
            {
                // Other failures, such as from Dispose or the WebsocketClient constructor, are
                // logged with the scheme label and count as a failed attempt.
                Log.LogException(e, StringTable.GetString18() + (isWss ? StringTable.GetString15() : StringTable.GetString14()) + StringTable.GetString10());
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Wraps _socket.Start for Task.Run; the token passed alongside only prevents the start if
        /// it is already cancelled and does not interrupt a start in progress.
        /// </summary>
        private void Start()
        {
            this._socket.Start();
        }
    }
}
