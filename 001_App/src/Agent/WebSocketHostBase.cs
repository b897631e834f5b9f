/*
 * Runs a Fleck WebSocket server on behalf of a derived class. The constructor sets TLS 1.2 and 1.3
 * process-wide, creates a queue that passes each message to the subclass's HandleMessage, and
 * starts listening. StartServer uses the secure address with the downloaded certificate when that
 * certificate loads and verifies; otherwise it falls back to the plain address. Connection events
 * are sent to the subclass hooks on background tasks, and text messages are checked for a command
 * field and queued. An error closes the connection and may rebuild the server.
 */
using Core.Websocket;
using Core.Websocket.Structures;
using Fleck;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Threading.Tasks;
using Core.Utilities;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Common.Log;
using Common;

namespace Agent
{
    abstract class WebSocketHostBase
    {
        private readonly ListenerConfig m_config;
        /// <summary>
        /// Created with HandleMessage as its handler. HandleString enqueues into it, keeping the
        /// socket callbacks apart from message processing.
        /// </summary>
        private readonly MessageQueue<WebSocketMessage> m_messageQueue;

        private readonly CertificateDownloader m_certificateStore;
        /// <summary>
        /// Replaced on every StartServer call. Stop closes and disposes whichever instance is
        /// current.
        /// </summary>
        private WebSocketServer m_webSocketServer;

        /// <summary>
        /// Checked in OnError: returning true skips the base restart.
        /// </summary>
        public abstract bool ShouldReconnect();
        public abstract void StartOnPort(int connectionPort);

        protected abstract void OnStop();
        /// <summary>
        /// Handles messages for the particular type of Websocket Server
        /// </summary>
        /// <param name="queueMessage">json message received from Queue processing</param>
        protected abstract void HandleMessage(WebSocketMessage queueMessage);
        protected abstract void OnConnectionOpened(IWebSocketConnection socket);
        protected abstract void OnConnectionClosed(IWebSocketConnection socket);


        /// <summary>
        /// StartServer runs here, before any derived constructor body, so subclass fields assigned
        /// in those bodies are still unset when listening starts.
        /// </summary>
        protected WebSocketHostBase(string uri, ListenerConfig config, CertificateDownloader certificateStore)
        {
            m_config = config;
            m_certificateStore = certificateStore;
            // A process-wide setting. It is cast to SslProtocols below, which carries over because
            // both enums use the same flag values for TLS 1.2 and 1.3.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;
            m_messageQueue = new MessageQueue<WebSocketMessage>(HandleMessage);

            StartServer(uri);
        }

        protected ListenerConfig GetContext()
        {
            return m_config;
        }

        private WebSocketServer GetWebSocketServer()
        {
            return m_webSocketServer;
        }
        private void SetWebSocketServer(WebSocketServer server)
        {
            m_webSocketServer = server;
        }

        /// <summary>
        /// Closes the sockets and disposes the Websocket server connection
        /// </summary>
        public void Stop()
        {
            // Subclass cleanup runs first. The null-conditionals make the server steps no-ops when
            // no server was ever assigned.
            this.OnStop();
            GetWebSocketServer()?.ListenerSocket.Close();
            GetWebSocketServer()?.Dispose();
        }

        protected void StartServer(string uri)
        {
            try
            {
                // Null bytes or a load failure leave certificate null, which leads to the
                // plain-address path.
                var certificateValue = m_certificateStore.GetCertificateBytes();
                X509Certificate2 certificate = null;
                try
                {
                    if (certificateValue != null)
                    {
                        // Loaded with the password from settings into the machine key set.
                        certificate = new X509Certificate2(certificateValue, SettingsStore.GetSettings().WssCertPassword, X509KeyStorageFlags.MachineKeySet);
                    }
                }
                catch(Exception ex)
                {
                    Log.LogException(ex, Desig_Log.LoadingCertificateMethodFailed);
                    certificate = null;
                }
                

                // Verify checks the certificate chain. An expired or untrusted certificate fails
                // here and, like a missing one, falls back to the plain address.
                if (certificate != null && certificate.Verify())
                {
                    SetWebSocketServer(new WebSocketServer(SettingsStore.GetSettings().WssAddress + Desig_Log.ListeningAddress + uri)
                    {
                        Certificate = certificate,
                        EnabledSslProtocols = (SslProtocols)ServicePointManager.SecurityProtocol
                    });
                }
                else
                {   if (certificate != null && DateTime.Now.CompareTo(certificate.NotAfter) > 0)
                    {
                        //Log warning of expired certificate
                        Log.WriteWarningLog(Desig_Log.CertificateExpired); 

                    }
                    //Setup INSECURE Websocket -  Backwards Compatible
                    Log.WriteWarningLog(Desig_Log.CertificateInvalid);
                    // The expired-certificate warning is only an extra log line before the general
                    // invalid-certificate warning.
                    SetWebSocketServer(new WebSocketServer(SettingsStore.GetSettings().WsAddress + Desig_Log.ListeningAddress + uri)
                    {
                        EnabledSslProtocols = (SslProtocols)ServicePointManager.SecurityProtocol
                    });
                }

                // Fleck restarts listening after listen errors. NoDelay turns off Nagle batching,
                // so small frames are sent at once.
                GetWebSocketServer().RestartAfterListenError = true;
                GetWebSocketServer().ListenerSocket.NoDelay = true;

                #region Start Server and configure the actions
                // HandleOpen is called for each new connection to attach its handlers.
                GetWebSocketServer().Start(HandleOpen);
                // Fleck's log hook is static and shared by every server in the process. Errors and
                // warnings are forwarded, except one dispose warning; debug and info are dropped;
                // any other level throws.
                FleckLog.LogAction = (level, message, ex) =>
                {
                    switch (level)
                    {
                        case LogLevel.Error:
                            Log.LogException(ex, Desig_Log.FleckLogError + message);
                            break;
                        case LogLevel.Warn:
                            if (message != Desig_Log.DisposeNoListenSocket)
                            {
                                Log.WriteWarningLog(Desig_Log.FleckLogWarning + message);
                            }
                            break;
                        case LogLevel.Debug:
                        case LogLevel.Info:
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(level), level, null);
                    }
                };
                #endregion
                Log.WriteInfoLog(Desig_Log.WebSocketStarted + uri);
            }
            catch (Exception ex)
            {
                 // Logged and not rethrown, so the constructor still completes, possibly without a
                 // running server.
                 Log.LogException(ex, Desig_Log.WebSocketServerCreationFailed);
            }
        }

        /// <summary>
        /// Logs the error, tells the subclass the connection closed, then rebuilds the whole server
        /// unless ShouldReconnect returns true.
        /// </summary>
        protected virtual void OnError(Exception ex, IWebSocketConnection socket)
        {
            Log.LogException(ex, Desig_Log.WebsocketHandleMethodName);

            OnConnectionClosed(socket);

            if (ShouldReconnect())
            {
                return;
            }

            RestartWebsocket();
        }
        #region Binary and Ping/Pong Handling
        /// <summary>
        /// Binary, ping and pong frames are accepted and discarded.
        /// </summary>
        private static void HandleBytes(byte[] bytes)
        {
        }
        private static void HandlePing(byte[] bytes)
        {
        }
        private static void HandlePong(byte[] bytes)
        {
        }
        #endregion
        #region JSON String Handling
        /// <summary>
        /// Runs inside a Task.Run started by HandleOpen, so a throw here faults that task and is
        /// neither logged here nor sent to the client. For example, a JSON object whose command
        /// field holds "status" is queued with Command "status" and the full raw text as Data. Text
        /// that is not a JSON object makes DeserializeObject throw.
        /// </summary>
        private void HandleString(string message, IWebSocketConnection socket)
        {
            var dataJson = JsonConvert.DeserializeObject<Dictionary<string, object>>(message) ?? throw new Exception(Desig_Log.WebsocketMessageDataNull);
            if (!dataJson.TryGetValue(CoreCommon.Com, out var command) ||
                string.IsNullOrWhiteSpace(command.ToString()))
            {
                throw new Exception(Desig_Log.MissingJsonCommand);
            }
            m_messageQueue.Enqueue(new WebSocketMessage
            {
                Command = command.ToString(),
                Data = message,
                Connection = socket ?? throw new Exception(Desig_Log.WebsocketIsNull)
            });
        }

        #endregion

        #region Closing and Restarting Websocket
        /// <summary>
        /// Stop calls OnStop, so subclass cleanup runs before the rebuild. The restart uses the
        /// listening port from settings as the uri suffix.
        /// </summary>
        private void RestartWebsocket()
        {
            Log.WriteInfoLog(Desig_Log.RestartingWebsocket);
            Stop();
            StartServer(SettingsStore.GetSettings().CoreListeningPort);
        }

        /// <summary>
        /// Open, close, message and error handlers run on thread-pool tasks, so Fleck's callback
        /// returns without waiting for them. The empty binary, ping and pong handlers run inline.
        /// </summary>
        private void HandleOpen(IWebSocketConnection connection)
        {
            connection.OnOpen = () => System.Threading.Tasks.Task.Run(() => OnConnectionOpened(connection));
            connection.OnClose = () => System.Threading.Tasks.Task.Run(() => OnConnectionClosed(connection));
            connection.OnMessage = message => System.Threading.Tasks.Task.Run(() => HandleString(message, connection));
            connection.OnBinary = bytes => HandleBytes(bytes);
            connection.OnError = exception => System.Threading.Tasks.Task.Run(() => OnError(exception, connection));
            connection.OnPing = bytes => HandlePing(bytes);
            connection.OnPong = bytes => HandlePong(bytes);
        }


        #endregion
    }
}
