/*
 * Runs a WebSocket host that keeps each client connection in a ConnectionTable, where a connection
 * can be found by Guid, by an integer id derived from the client port, or by a session name, and
 * turns incoming commands into calls on a PaymentListener or forwards them to a
 * ProcessSocketHandler. HandleMessage first waits for the sender's Guid to appear in the table,
 * which OnConnectionOpened fills. It then sends each command name to its handler, most of them on
 * a background task. Every reply goes through SendJsonMessage, SendNotification or SendError and
 * ends in SendText. There a missing target falls back to the connection picked by
 * ClientIdResolver.A, and one semaphore lets only one send run at a time. Closing a connection
 * records its session name, so a later startup that carries the same name is treated as a
 * reconnection, and a port left with no connections has its POS session closed after five seconds.
 */
using Agent;
using static Agent.DiagnosticMessages;
using static Agent.Messages;
using static Agent.GatewayMessages;
using static Agent.SignatureMessages;
using Common.JsonMessage;
using Common.Log;
using static Core.Structures.InterfaceMessages;
using static Core.Structures.StartupMessages;
using Core.Utilities;
using Core.Websocket.Structures;
using Fleck;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace App.Data
{
    /// <summary>
    /// Extends the shared host base with the connection table and command handling. The constructor
    /// links this instance back into the payment listener and the process handler, so those objects
    /// can call into it.
    /// </summary>
    internal class WebSocketService : WebSocketHostBase
    {
        /// <summary>
        /// Lets only one thread at a time run current.Send(...).Wait() in SendText, so frames from
        /// concurrent handler tasks never interleave.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds the session names of connections closed by OnConnectionClosed. RegisterStartup
        /// removes a name again when a startup with that SessionId arrives. Add and Remove are done
        /// under a lock on the list.
        /// </summary>
        private readonly List<string> closedSessionIds;
        private readonly PaymentListener paymentListener;
        private readonly ProcessSocketHandler processHandler;
        /// <summary>
        /// Serializes the wait loop at the start of HandleMessage, so messages pass that loop one
        /// at a time.
        /// </summary>
        private readonly SemaphoreSlim messageLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Maps each connection's Guid to the id from ClientIdResolver.A and to a session name.
        /// Several connections can share one id, which is why the FindAllById loops exist.
        /// </summary>
        private readonly ConnectionTable connectionStore;

        public WebSocketService(string name, ListenerConfig config, PaymentListener listener, CertificateDownloader certificateDownloader, ProcessSocketHandler handler)
          : base(name, config, certificateDownloader)
        {
            // The field must be set before ProcessHandler() is called on the next line, because
            // that accessor only returns this field.
            this.processHandler = handler;
            // Registers this service as the handler's connection router and the listener's
            // WebSocket service, so both can send through this instance.
            this.ProcessHandler().SetConnectionRouter(this);
            this.connectionStore = new ConnectionTable();
            this.closedSessionIds = new List<string>();
            this.paymentListener = listener;
            this.paymentListener.SetWebSocketService(this);
        }

        private List<string> ClosedSessionIds() => this.closedSessionIds;

        private ConnectionTable Connections() => this.connectionStore;

        private ProcessSocketHandler ProcessHandler() => this.processHandler;

        /// <summary>
        /// Returns the connection stored under the given Guid. Forwarded messages record that same
        /// Guid in OriginConnectionId.
        /// </summary>
        public IWebSocketConnection GetConnection(Guid id) => this.Connections().FindByKey(id);

        /// <summary>
        /// True when the table holds a row for the given integer id.
        /// </summary>
        public bool HasConnection(int port) => this.Connections().IdExists(port);

        /// <summary>
        /// Acts as the send gate in this class. It is true as soon as the table holds at least one
        /// row. SendText and ReportUpdateStatus send nothing while it is false.
        /// </summary>
        public override bool ShouldReconnect()
        {
            return ((IConnectionCount)this.Connections()).RowCount() > 0;
        }

        /// <summary>
        /// Sends text to the connection(s) stored under an integer id. With sendToAll every row for
        /// that id receives it, and an id with no rows sends nothing and logs nothing. Otherwise
        /// only the connection FindById returns is used. A missing connection throws inside the
        /// try, so the caller only ever sees a log entry and never an exception.
        /// </summary>
        public void SendMessageToClient(string message, int port, bool sendToAll = false)
        {
            try
            {
                if (sendToAll)
                {
                    foreach (IWebSocketConnection connection in this.Connections().FindAllById(port))
                    {
                        if (connection != null)
                            this.SendText(message, connection);
                        else
                            throw new Exception("No matching webSocketConnection found. Cannot send message.");
                    }
                }
                else
                {
                    IWebSocketConnection connection = this.Connections().FindById(port);
                    if (connection != null)
                        this.SendText(message, connection);
                    else
                        throw new Exception("No matching webSocketConnection found. Cannot send message.");
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to send message.");
            }
        }

        /// <summary>
        /// Serializes the message with Json.NET and passes it to SendText. A null connection
        /// therefore triggers SendText's fallback to the ClientIdResolver.A connection, not the
        /// connection that sent the request.
        /// </summary>
        public void SendJsonMessage(JsonMessage message, IWebSocketConnection current = null) => this.SendText(JsonConvert.SerializeObject(message), current);

        /// <summary>
        /// Every other send path in this class ends here. Any exception, including a failed Send
        /// task that surfaces through Wait, is logged and swallowed, so callers cannot tell a
        /// failed send from a successful one.
        /// </summary>
        public void SendText(string message, IWebSocketConnection current = null)
        {
            try
            {
                // With an empty table nothing is sent and only an info entry is written.
                if (this.ShouldReconnect())
                {
                    if (current == null)
                    {
                        // No connection was given, so the value from ClientIdResolver.A() is used
                        // as the table id when it is positive. Zero or a negative value throws,
                        // and that exception is then logged by the catch below.
                        int peer = ClientIdResolver.A();
                        if (peer > 0)
                            current = this.Connections().FindById(peer);
                        else
                            throw new Exception("No terminal webSocketConnection found.");
                    }
                    // Also catches the case where a positive id has no row in the table.
                    if (current == null)
                        throw new Exception("WebSocketConnection is not valid. Cannot send message.");
                    if (current.IsAvailable)
                    {
                        // Blocks the calling thread until the frame is handed off. Release sits in
                        // finally, so a throwing Send never leaves the semaphore held.
                        this.sendLock.Wait();
                        try
                        {
                            current.Send(message).Wait();
                        }
                        finally
                        {
                            this.sendLock.Release();
                        }
                    }
                    else
                        Log.WriteErrorLog("Cannot send action because web socket connection is not available. ConnectionId: " + string.Format("[{0}]", current.ConnectionInfo.Id));
                }
                else
                    Log.WriteInfoLog("Cannot send message because there is no terminal webSocketConnection available.");
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to send message.");
            }
        }

        /// <summary>
        /// Wraps the command, status and description in a LogMessage and sends it. Unlike SendText
        /// this method has no try/catch, so a failed default-connection lookup throws to the
        /// caller. Each handler below calls it inside its own try.
        /// </summary>
        public void SendNotification(string command, string status, string description, IWebSocketConnection webSocketConnection = null)
        {
            if (webSocketConnection == null)
            {
                int port = ClientIdResolver.A();
                if (port > 0)
                    webSocketConnection = this.Connections().FindById(port);
                else
                    throw new Exception("No terminal webSocketConnection found.");
            }
            LogMessage message1 = new LogMessage()
            {
                TriggeringCommand = command,
                Status = status,
                Description = description
            };
            // The send is made before the log line; SendJsonMessage itself logs and swallows any
            // send failure.
            this.SendJsonMessage(message1, webSocketConnection);
            Log.WriteInfoLog(string.Format("[{0}]", webSocketConnection.ConnectionInfo.Id) + " Sending action: " + Log.JsonToString(message1));
        }

        /// <summary>
        /// Sends the exception's message, the message of its inner exception (null when there is
        /// none) and its stack trace to every connection the table enumerates.
        /// </summary>
        public void BroadcastException(Exception exception)
        {
            ExceptionMessage message = new ExceptionMessage()
            {
                Message = exception.Message,
                InnerException = exception.InnerException?.Message,
                StackTrace = exception.StackTrace
            };
            foreach (IWebSocketConnection webSocketConnection in this.Connections().RowCount())
                this.SendJsonMessage(message, webSocketConnection);
        }

        /// <summary>
        /// Sends an empty SignatureRequestedMessage with no target, so it reaches only the
        /// connection chosen by ClientIdResolver.A and not every client.
        /// </summary>
        public void BroadcastServiceStatus() => this.SendJsonMessage(new SignatureRequestedMessage(), null);

        /// <summary>
        /// Closes each connection stored under the given id whose IsAvailable is true; this method
        /// does not open anything. Each Close leads the base host to call OnConnectionClosed.
        /// </summary>
        public override void StartOnPort(int port)
        {
            foreach (IWebSocketConnection webSocketConnection in this.Connections().FindAllById(port).Where(n => n.IsAvailable))
            {
                webSocketConnection.Close();
            }
        }

        /// <summary>
        /// On host shutdown, closes every connection that is still available.
        /// </summary>
        protected override void OnStop()
        {
            foreach (IWebSocketConnection webSocketConnection in this.Connections().RowCount().Where(n => n.IsAvailable))
            {
                webSocketConnection.Close();
            }
        }

        /// <summary>
        /// Reads the connection's id and session name before anything else, then adds the name to
        /// the closed list. A later startup with the same SessionId is then handled by the
        /// reconnection branch of RegisterStartup.
        /// </summary>
        protected override void OnConnectionClosed(IWebSocketConnection webSocketConnection)
        {
            Log.WriteInfoLog("WebSocketServer_OnClose (Guid): " + webSocketConnection.ConnectionInfo.Id.ToString());
            int port = ((ConnectionTableBase)this.Connections()).GetIdByGuid(webSocketConnection.ConnectionInfo.Id);
            string str = this.Connections().GetName(webSocketConnection.ConnectionInfo.Id);
            lock (this.ClosedSessionIds()) this.ClosedSessionIds().Add(str);
            this.Connections().GetIdByGuid(webSocketConnection.ConnectionInfo.Id);
            webSocketConnection.Close();
            // If another connection still exists under the same id, the POS session is kept.
            // Otherwise the check is made again on a background task after a five-second grace
            // period.
            if (this.Connections().FindById(port) != null)
                return;
            Task.Run(() => this.CloseSessionIfUnused(port));
        }

        protected override void OnConnectionOpened(IWebSocketConnection webSocketConnection)
        {
            // The id for this connection comes from ClientIdResolver.A applied to the client's TCP
            // port. A request on a port whose session the context reports as locked is closed
            // before it is stored in the table.
            int port = ClientIdResolver.A(webSocketConnection.ConnectionInfo.ClientPort);
            if (this.GetContext().IsSessionLocked(port))
            {
                Log.WriteInfoLog(string.Format("Request has arrived before firewall rules have been executed. Client port {0} rejected.", port));
                webSocketConnection.Close();
            }
            else
            {
                // A Guid that is already stored is left as it is. A new Guid that AddConnection
                // refuses throws, and the base host receives that exception.
                if (!this.Connections().ContainsGuid(webSocketConnection.ConnectionInfo.Id) && !this.Connections().AddConnection(webSocketConnection, port, false))
                    throw new Exception(string.Format("[{0}] 1234567 A connection to the terminal webSocketConnection already exists.", port));
                // Flattens the request headers into one string of the form "Key: k Value: v;" for
                // the open log entry. An empty header set gives an empty string.
                string str = webSocketConnection.ConnectionInfo.Headers.Aggregate(string.Empty, (current, header) => current + "Key: " + header.Key + " Value: " + header.Value + ";");
                Log.WriteInfoLog("WebSocketServer_OnOpen: " + string.Format("ConnectionId: {0}", webSocketConnection.ConnectionInfo.Id) + string.Format(" Path: {0}", webSocketConnection.ConnectionInfo.Path) + string.Format(" ClientIpAddress: {0}", webSocketConnection.ConnectionInfo.ClientIpAddress) + string.Format(" ClientPort: {0}", webSocketConnection.ConnectionInfo.ClientPort) + string.Format(" Headers: {0}", str));
            }
        }

        /// <summary>
        /// Handles every incoming command. It first waits until OnConnectionOpened has stored the
        /// sender, then logs the command and dispatches it.
        /// </summary>
        protected override void HandleMessage(WebSocketMessage webSocketMessage)
        {
            try
            {
                // The loop always sleeps at least once, so each message is delayed by at least 100
                // ms. A message from an unknown Guid gives up after 50 tries, about 5 seconds, and
                // is dispatched anyway. Because messageLock is held throughout, these waits run
                // one message at a time.
                this.messageLock.Wait();
                try
                {
                    int attempts = 0;
                    do
                    {
                        Thread.Sleep(100);
                        ++attempts;
                    }
                    while (!this.Connections().ContainsGuid(webSocketMessage.Connection.ConnectionInfo.Id) && attempts < 50);
                }
                finally
                {
                    this.messageLock.Release();
                }
                // An unknown Guid is logged with whatever GetIdByGuid returns for it.
                Log.WriteInfoLog(string.Format("[{0}]", webSocketMessage.Connection.ConnectionInfo.Id) + string.Format(" Message received: [Port: {0}]", ((ConnectionTableBase)this.Connections()).GetIdByGuid(webSocketMessage.Connection.ConnectionInfo.Id)) + " Command: [" + webSocketMessage.Command + "]");
                // Dispatches on the exact, case-sensitive command string. Several command names go
                // to handlers with different names, for example "beginMaintenance" to SetAmount
                // and "engineLogs" to GetSignature. Handlers on Task.Run catch their own errors.
                // Anything they do not catch never reaches the catch at the end of this method.
                switch (webSocketMessage.Command)
                {
                    case "startup":
                        Task.Run(() => this.RegisterStartup(webSocketMessage));
                        return;
                    case "updateAgent":
                        // Run here, not on a task, so a rejected update message reaches the catch below.
                        this.UpdateAgent(webSocketMessage);
                        return;
                    case "connect":
                        Task.Run(() => this.OpenSession(webSocketMessage));
                        return;
                    case "disconnect":
                        Task.Run(() => this.CloseSession(webSocketMessage));
                        return;
                    case "enableDebug":
                        Task.Run(() => this.EnableDebug(webSocketMessage));
                        return;
                    case "restartComputer":
                        Task.Run(() => this.RestartComputer(webSocketMessage));
                        return;
                    case "shutDownAgent":
                        Task.Run(new Action(this.ShutDownAgent));
                        return;
                    case "logs":
                        Task.Run(() => this.SendTerminalLogs(webSocketMessage));
                        return;
                    case "restartTcpServer":
                        Task.Run(() => this.RestartTcpServer(webSocketMessage));
                        return;
                    case "beginMaintenance":
                        Task.Run(() => this.SetAmount(webSocketMessage));
                        return;
                    case "showText":
                        Task.Run(() => this.ShowText(webSocketMessage));
                        return;
                    case "interfaceScripts":
                        Task.Run(() => this.ForwardInterfaceScripts(webSocketMessage));
                        return;
                    case "fetchData":
                        Task.Run(() => this.ForwardFetchData(webSocketMessage));
                        return;
                    case "showCardImage":
                        Task.Run(() => this.UpdateConfiguration(webSocketMessage));
                        return;
                    case "requestSignature":
                        Task.Run(() => this.ProcessConfigRequest(webSocketMessage));
                        return;
                    case "engineLogs":
                        Task.Run(() => this.GetSignature(webSocketMessage));
                        return;
                    case "lastTransaction":
                        Task.Run(() => this.EndLastTransaction(webSocketMessage));
                        return;
                    case "minimizeWindow":
                        Task.Run(() => this.ForwardMinimizeWindow(webSocketMessage));
                        return;
                    case "maximizeWindow":
                        Task.Run(() => this.ForwardMaximizeWindow(webSocketMessage));
                        return;
                    case "centerWindow":
                        Task.Run(() => this.ForwardCenterWindow(webSocketMessage));
                        return;
                    case "focusWindow":
                        Task.Run(() => this.ForwardFocusWindow(webSocketMessage));
                        return;
                    case "forceRestartComputer":
                        Task.Run(() => this.ForceTransaction(webSocketMessage));
                        return;
                    // Any other command name gets an error reply through RejectUnknownCommand.
                    default:
                        Task.Run(() => this.RejectUnknownCommand(webSocketMessage));
                        return;
                }
            }
            catch (Exception ex)
            {
                // Reached by exceptions from the wait loop, the log line and UpdateAgent. The
                // error reply goes back to the connection that sent the command.
                Log.LogException(ex, "Failed to process the " + webSocketMessage.Command + " command.");
                this.SendError(webSocketMessage.Command, ex.Message, "Could not process the " + webSocketMessage.Command + " command.", webSocketMessage.Connection);
            }
        }

        /// <summary>
        /// Copies the request's result fields one to one into a new response. ProcessingData starts
        /// as an empty CardInformation, and ProcessConfigRequest replaces it with the listener's
        /// card data.
        /// </summary>
        private static ConfigResponse ToConfigResponse(ConfigRequest request)
        {
            return new ConfigResponse()
            {
                CardReadType = request.CardReadType,
                ProcessingData = new CardInformation(),
                TransactionResponseData = new ConfigDetails()
                {
                    ResponseCode = request.ResponseCode,
                    ResponseDescription = request.ResponseDescription,
                    AuthorizationCode = request.AuthorizationCode,
                    GatewayResult = request.GatewayResult,
                    AuthorizedAmount = request.AuthorizedAmount,
                    OriginalAmount = request.OriginalAmount,
                    RemainingAmount = request.RemainingAmount,
                    GatewayMessage = request.GatewayMessage,
                    InternalMessage = request.InternalMessage,
                    TransactionDate = request.TransactionDate,
                    ReceiptTagData = request.ReceiptTagData,
                    NetworkMerchantId = request.NetworkMerchantId,
                    NetworkTerminalId = request.NetworkTerminalId,
                    TransactionCode = request.TransactionCode,
                    CustomFields = request.CustomFields,
                    VaultResponse = request.VaultResponse,
                    IsoCurrencyCode = request.IsoCurrencyCode,
                    CardClass = request.CardClass
                }
            };
        }

        /// <summary>
        /// Reads one value from a "key:value;key:value" string. For "A:1;Terminal_Id:77;B:" with
        /// key "Terminal_Id" the result is "77". Key "B" gives the empty string, and a key that is
        /// not present gives null. A value is cut at its next colon, so "T:1:2" gives "1" for key
        /// "T". A matching entry must contain a colon, and source must not be null, otherwise the
        /// indexing or Split throws.
        /// </summary>
        private static string ExtractValue(string source, string key)
        {
            return source.Split(';').Where(n => n.Split(':')[0] == key).Select(n =>
            {
                if (!string.IsNullOrEmpty(n.Split(':')[1]))
                    return n.Split(':')[1];
                return string.Empty;
            }).FirstOrDefault();
        }

        /// <summary>
        /// Logs an ErrorMessage and sends it. The connection must not be null, because its Id is
        /// read for the log line before the send.
        /// </summary>
        private void SendError(string command, string error, string description, IWebSocketConnection webSocketConnection)
        {
            ErrorMessage message = new ErrorMessage()
            {
                TriggeringCommand = command,
                Error = error,
                Description = description
            };
            Log.WriteErrorLog(string.Format("[{0}]", webSocketConnection.ConnectionInfo.Id) + " The following error has occurred: " + Log.JsonToString(message));
            this.SendJsonMessage(message, webSocketConnection);
        }

        /// <summary>
        /// Answers "connect". When the listener reports a connection, both the display name and the
        /// connection string must be non-empty. If the terminal is already online, it replies at
        /// once with a notification and a TerminalOnlineMessage. If not, it calls GoOnline(false)
        /// first and then sends the same two replies.
        /// </summary>
        private void OpenSession(WebSocketMessage webSocketMessage)
        {
            try
            {
                if (this.paymentListener.IsConnected())
                {
                    string terminalName = this.paymentListener.GetDisplayName();
                    string sellerName = this.paymentListener.GetConnectionString();
                    if (string.IsNullOrEmpty(terminalName) || string.IsNullOrEmpty(sellerName))
                        throw new Exception("Either the username or password provided is empty. Both are required to establish a POS session.");
                    if (this.paymentListener.IsOnline())
                    {
                        this.SendNotification("connect", "POS session is already opened.", "[" + terminalName + "] POS session was opened.", webSocketMessage.Connection);
                        this.SendJsonMessage(new TerminalOnlineMessage()
                        {
                            TerminalModel = terminalName,
                            Version = CoreCommon.GetAssemblyVersion(),
                            Connection = sellerName
                        }, webSocketMessage.Connection);
                        return;
                    }
                    this.paymentListener.GoOnline(false);
                    Log.WriteInfoLog(terminalName + "Terminal/Seller name used: " + sellerName + " Logging in...");
                    this.SendNotification("connect", "POS session is already opened.", "[" + terminalName + "] POS session was opened.", webSocketMessage.Connection);
                    this.SendJsonMessage(new TerminalOnlineMessage()
                    {
                        TerminalModel = terminalName,
                        Connection = sellerName,
                        Version = CoreCommon.GetAssemblyVersion()
                    }, webSocketMessage.Connection);
                }
                else
                    Task.Run((Func<Task>)(async () => await this.paymentListener.OpenSessionAsync()));
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to open POS session.");
                this.SendError("connect", ex.Message, "POS session could not be opened.", webSocketMessage.Connection);
            }
        }

        private void CloseSession(WebSocketMessage webSocketMessage)
        {
            // The id is read before the try, so the catch can send the error to every connection
            // that shares the sender's id. A successful close sends no reply from here.
            int port = ((ConnectionTableBase)this.Connections()).GetIdByGuid(webSocketMessage.Connection.ConnectionInfo.Id);
            try
            {
                this.paymentListener.CloseSession();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to close POS session.");
                foreach (IWebSocketConnection webSocketConnection in this.Connections().FindAllById(port))
                    this.SendError("disconnect", ex.Message, "Terminal disconnect command was sent, but POS session could not be closed.", webSocketConnection);
            }
        }

        private void EnableDebug(WebSocketMessage webSocketMessage)
        {
            // Deserializes an AgentOnlineMessage from the command data, and JSON that yields null
            // is rejected. It calls GoOnline with the message's AllowRetry, then sends each
            // connection under the sender's id a TerminalOnlineMessage and a notification.
            int port = ((ConnectionTableBase)this.Connections()).GetIdByGuid(webSocketMessage.Connection.ConnectionInfo.Id);
            try
            {
                AgentOnlineMessage onlineMessage = JsonConvert.DeserializeObject<AgentOnlineMessage>(webSocketMessage.Data);
                if (onlineMessage == null)
                    throw new Exception("Command not valid or empty data.");
                this.paymentListener.GoOnline(onlineMessage.AllowRetry);
                foreach (IWebSocketConnection webSocketConnection in this.Connections().FindAllById(port))
                {
                    this.SendJsonMessage(new TerminalOnlineMessage()
                    {
                        TerminalModel = this.paymentListener.GetDisplayName(),
                        Connection = this.paymentListener.GetConnectionString(),
                        Version = CoreCommon.GetAssemblyVersion()
                    }, webSocketConnection);
                    string data = this.paymentListener.GetDisplayName() + " Message sharing has been enabled successfully on the terminal webSocketConnection.";
                    this.SendNotification("enableDebug", "Debug data was successfully enabled.", data, webSocketConnection);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to enable debug data.");
                foreach (IWebSocketConnection webSocketConnection in this.Connections().FindAllById(port))
                    this.SendError("enableDebug", ex.Message, "Debug data could not be enabled.", webSocketConnection);
            }
        }

        private void SendTerminalLogs(WebSocketMessage webSocketMessage)
        {
            // Calls GoOffline on the listener and then notifies every connection under the
            // sender's id. The notification text describes logs stored in a path, but no log data
            // is sent here.
            int port = ((ConnectionTableBase)this.Connections()).GetIdByGuid(webSocketMessage.Connection.ConnectionInfo.Id);
            try
            {
                this.paymentListener.GoOffline();
                foreach (IWebSocketConnection webSocketConnection in this.Connections().FindAllById(port))
                    this.SendNotification("logs", "Terminal logs were sent successfully.", this.paymentListener.GetDisplayName() + " Logs were stored in the path set in the terminal webSocketConnection.", webSocketConnection);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to send terminal logs.");
                foreach (IWebSocketConnection webSocketConnection in this.Connections().FindAllById(port))
                    this.SendError("logs", ex.Message, "Terminal logs could not be sent.", webSocketConnection);
            }
        }

        private void RestartComputer(WebSocketMessage webSocketMessage)
        {
            // Closes the POS session only when the listener reports a connection, and then
            // notifies every connection under the sender's id. Otherwise those connections are
            // asked to log in first.
            int port = ((ConnectionTableBase)this.Connections()).GetIdByGuid(webSocketMessage.Connection.ConnectionInfo.Id);
            try
            {
                if (this.paymentListener.IsConnected())
                {
                    string data = this.paymentListener.GetDisplayName() + " Computer restart has been initiated.";
                    this.paymentListener.CloseSession();
                    foreach (IWebSocketConnection webSocketConnection in this.Connections().FindAllById(port))
                    {
                        this.SendNotification("restartComputer", "The terminal webSocketConnection has been restarted.", data, webSocketConnection);
                    }
                }
                else
                {
                    foreach (IWebSocketConnection webSocketConnection in this.Connections().FindAllById(port))
                        this.SendNotification("restartComputer", "Restart command was sent, but the agent is not logged in", "Please log in to restart computer.", webSocketConnection);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to restart the computer.");
                foreach (IWebSocketConnection webSocketConnection in this.Connections().FindAllById(port))
                    this.SendError("restartComputer", ex.Message, "Could not restart the computer on which the agent runs.", webSocketConnection);
            }
        }

        private void RestartTcpServer(WebSocketMessage webSocketMessage)
        {
            int port = ((ConnectionTableBase)this.Connections()).GetIdByGuid(webSocketMessage.Connection.ConnectionInfo.Id);
            try
            {
                // Delay is passed to Thread.Sleep, so it is in milliseconds and blocks this worker
                // task before the connection check. A negative value other than -1 makes Sleep
                // throw, which ends up in the catch.
                HardResetMessage resetMessage = JsonConvert.DeserializeObject<HardResetMessage>(webSocketMessage.Data);
                if (resetMessage == null)
                    throw new Exception("Command not valid or empty data.");
                Thread.Sleep(resetMessage.Delay);
                if (this.paymentListener.IsConnected())
                {
                    // HardReset receives the message's AllowRetry and is only called while the
                    // listener reports a connection.
                    this.paymentListener.HardReset(resetMessage.AllowRetry);
                    foreach (IWebSocketConnection webSocketConnection in this.Connections().FindAllById(port))
                    {
                        string data = "[" + this.paymentListener.GetDisplayName() + "] Restart requested without closing session. TCP server has been restarted.";
                        this.SendNotification("restartTcpServer", "TCP server has been restarted successfully.", data, webSocketConnection);
                    }
                }
                else
                {
                    foreach (IWebSocketConnection webSocketConnection in this.Connections().FindAllById(port))
                        this.SendNotification("restartTcpServer", "Restart command was sent to the agent, but the terminal webSocketConnection is not logged in.", "Please log in to restart TCP server.", webSocketConnection);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to restart TCP server.");
                foreach (IWebSocketConnection webSocketConnection in this.Connections().FindAllById(port))
                    this.SendError("restartTcpServer", ex.Message, "Could not restart TCP server.", webSocketConnection);
            }
        }

        private void SetAmount(WebSocketMessage webSocketMessage)
        {
            try
            {
                SetAmountMessage amountMessage = JsonConvert.DeserializeObject<SetAmountMessage>(webSocketMessage.Data);
                if (amountMessage == null)
                    throw new Exception("Command not valid or empty data.");
                // Passes the requested amount to the listener with a fixed true flag, then
                // confirms to the sender with that amount in the text.
                this.paymentListener.SetAmount(amountMessage.Amount, true);
                string data = this.paymentListener.GetDisplayName() + " Maintenance mode has been set to " + amountMessage.Amount;
                this.SendNotification("beginMaintenance", "Maintenance mode has been set successfully.", data, webSocketMessage.Connection);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to set maintenance mode.");
                this.SendError("beginMaintenance", ex.Message, "Maintenance could not be set.", webSocketMessage.Connection);
            }
        }

        private void ShowText(WebSocketMessage webSocketMessage)
        {
            try
            {
                DisplayTextMessage displayMessage = JsonConvert.DeserializeObject<DisplayTextMessage>(webSocketMessage.Data);
                if (displayMessage == null)
                    throw new Exception("Command not valid or empty data.");
                // Seconds is the second argument to DisplayMessage. The listener is then hard
                // reset with retry off, and the sender is notified.
                this.paymentListener.DisplayMessage(displayMessage.Message, displayMessage.Seconds);
                this.paymentListener.HardReset(false);
                string data = this.paymentListener.GetDisplayName() + " Showing data on display: " + displayMessage.Message + ", enablePOSKeysForTextDisplay: " + displayMessage.Seconds.ToString() + ".";
                this.SendNotification("showText", "Data is displaying on the  terminal display.", data, webSocketMessage.Connection);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to display data on the terminal.");
                this.SendError("showText", ex.Message, "Data could not be displayed on the terminal display.", webSocketMessage.Connection);
            }
        }

        private void UpdateConfiguration(WebSocketMessage webSocketMessage)
        {
            try
            {
                ConfigUpdateRequest updateRequest = JsonConvert.DeserializeObject<ConfigUpdateRequest>(webSocketMessage.Data);
                if (updateRequest == null)
                    throw new Exception("Command not valid or empty data.");
                // Passes the transaction type, amount, partial-auth flag, merchant account code,
                // custom fields and vault info to the listener as an authorization request.
                this.paymentListener.SetAuthorizationRequest(updateRequest.TransactionType, updateRequest.Amount, updateRequest.AllowPartialAuth, updateRequest.MerchantAccountCode, updateRequest.CustomFields, updateRequest.VaultInfo);
                this.SendNotification("showCardImage", "Used card image has been loaded successfully.", "Used card image has been loaded successfully.", webSocketMessage.Connection);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to load used card image.");
                this.SendError("showCardImage", ex.Message, "Used card image could not be loaded.", webSocketMessage.Connection);
            }
        }

        private void ProcessConfigRequest(WebSocketMessage webSocketMessage)
        {
            try
            {
                ConfigResponse response;
                ConfigRequest request = JsonConvert.DeserializeObject<ConfigRequest>(webSocketMessage.Data);
                // A body that deserializes to null is not treated as an error. A response with the
                // fixed code 99999 and description "Error" is still passed through
                // ProcessAuthorizationResult and sent.
                if (request == null)
                {
                    Log.WriteErrorLog("Command not valid or empty data.");
                    response = new ConfigResponse()
                    {
                        ProcessingData = new CardInformation(),
                        TransactionResponseData = new ConfigDetails()
                        {
                            ResponseCode = 99999L,
                            ResponseDescription = "Error"
                        }
                    };
                }
                else
                {
                    response = WebSocketService.ToConfigResponse(request);
                    response.ProcessingData = this.paymentListener.GetCardInformation();
                    // Fills ApplicationCryptogram from the "Terminal_Id" entry of ReceiptTagData.
                    // Null receipt data makes ExtractValue throw, and the catch then sends an
                    // error reply.
                    response.ProcessingData.ApplicationCryptogram = WebSocketService.ExtractValue(response.TransactionResponseData.ReceiptTagData, "Terminal_Id");
                    response.EntryMode = this.paymentListener.GetEntryMode();
                    response.DeviceReferenceId = this.paymentListener.GetSerialNumber();
                }
                // The listener's result replaces the response. It is sent with no target, so it
                // goes to the connection chosen by ClientIdResolver.A, while the notification
                // after it goes to the sender.
                response = this.paymentListener.ProcessAuthorizationResult(response);
                this.SendJsonMessage(response, null);
                this.SendNotification("requestSignature", "Transaction has been processed.", "Transaction was requested.", webSocketMessage.Connection);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to process the signature request.");
                Log.WriteErrorLog(string.Format("Failed to request signature: {0}", webSocketMessage));
                this.SendError("requestSignature", ex.Message, "Could not process the signature request.", webSocketMessage.Connection);
            }
        }

        private void GetSignature(WebSocketMessage webSocketMessage)
        {
            try
            {
                // Only Source is read from the request. The sender is notified before
                // CaptureSignature runs, and the captured string is returned in a
                // SignatureCapturedMessage together with the terminal name and connection string.
                GetSignatureMessage request = JsonConvert.DeserializeObject<GetSignatureMessage>(webSocketMessage.Data);
                if (request == null)
                    throw new Exception("Command not valid or empty data.");
                this.SendNotification("engineLogs", "Getting engine logs.", this.paymentListener.GetDisplayName() + " Searching for logs.", webSocketMessage.Connection);
                string str = this.paymentListener.CaptureSignature();
                this.SendJsonMessage(new SignatureCapturedMessage()
                {
                    TerminalMfrModel = this.paymentListener.GetDisplayName(),
                    Connection = this.paymentListener.GetConnectionString(),
                    Source = request.Source,
                    Signature = str
                }, webSocketMessage.Connection);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to get engine logs.");
                this.SendError("engineLogs", ex.Message, "Logs were not found.", webSocketMessage.Connection);
            }
        }

        private void EndLastTransaction(WebSocketMessage webSocketMessage)
        {
            try
            {
                // Clears the listener's signature request flag, then confirms to the sender.
                this.paymentListener.SetSignatureRequest(false);
                this.SendNotification("lastTransaction", "Last transaction ended successfully.", this.paymentListener.GetDisplayName() + " Event Queue Manager has stopped forcefully.", webSocketMessage.Connection);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to end last transaction.");
                this.SendError("lastTransaction", ex.Message, "Last transaction did not end successfully.", webSocketMessage.Connection);
            }
        }

        private void ForceTransaction(WebSocketMessage webSocketMessage)
        {
            try
            {
                // Builds a transaction snapshot and sends it to the sender, shows "AppCrash" for
                // 3, beeps with (3, 3), and logs the snapshot's response code and description.
                ConfigSnapshot snapshot = this.paymentListener.BuildTransactionData();
                this.SendJsonMessage(snapshot, webSocketMessage.Connection);
                this.paymentListener.DisplayMessage("AppCrash", 3);
                this.paymentListener.Beep(3, 3);
                Log.WriteErrorLog("Force transaction was executed. Amount: " + string.Format("[{0}]", snapshot.TransactionResponseData.ResponseCode) + " Ticket Nb: " + snapshot.TransactionResponseData.ResponseDescription);
                this.SendNotification("forceRestartComputer", "Computer was restarted.", "Computer was restarted forcefully.", webSocketMessage.Connection);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to force transaction.");
                this.SendError("forceRestartComputer", ex.Message, "Computer was not restarted.", webSocketMessage.Connection);
            }
        }

        /// <summary>
        /// Runs on a background task after the last connection under an id has closed. The
        /// five-second sleep gives a client time to reconnect under the same id. If it does,
        /// FindAllById is no longer empty and the POS session stays open.
        /// </summary>
        private void CloseSessionIfUnused(int port)
        {
            Thread.Sleep(5000);

            if (this.Connections().FindAllById(port).Count() <= 0 && this.paymentListener.IsConnected())
                this.paymentListener.CloseSession();
        }

        /// <summary>
        /// Reports the stored result of the last agent update to the given connection once. The
        /// stored status is set to empty afterwards, so the next startup sends nothing.
        /// </summary>
        private void ReportUpdateStatus(IWebSocketConnection webSocketConnection)
        {
            try
            {
                string previousAgentVersion = SettingsStore.GetSettings().PreviousAgentVersion;
                OperationResult result;
                // An empty status returns straight away, before the reset below. A null or unknown
                // status matches no case, sends nothing and is then set to empty.
                switch (SettingsStore.GetSettings().AgentUpdateStatus)
                {
                    case "":
                        return;
                    case "failed":
                        result = new OperationResult()
                        {
                            Status = "update",
                            Error = "Last agent update has failed",
                            Description = "Agent has failed updating from version " + previousAgentVersion + " to " + CoreCommon.GetAssemblyVersion()
                        };
                        // The failure report is sent only while some connection exists, but the
                        // install folders are cleaned up either way.
                        if (this.ShouldReconnect())
                        {
                            UserEventMessage userEvent = new UserEventMessage()
                            {
                                EventType = "SendUpdateStatus",
                                Data = result
                            };
                            // The target is looked up again by Guid, so a connection that has left
                            // the table resolves to null and goes through SendText's fallback.
                            this.SendText(JsonConvert.SerializeObject(userEvent), this.Connections().FindByGuid(webSocketConnection.ConnectionInfo.Id));
                        }
                        AgentUpdater.CleanUpInstallFolders();
                        break;
                    case "completed":
                        // A previous version different from the running one gets the plain success
                        // text. When the two are equal, the second description further down is
                        // sent instead.
                        if (previousAgentVersion != CoreCommon.GetAssemblyVersion())
                        {
                            result = new OperationResult()
                            {
                                Status = "mandatoryAgentUpdate",
                                Error = "Agent has been updated successfully",
                                Description = "Agent has been updated successfully"
                            };
                            if (this.ShouldReconnect())
                            {
                                UserEventMessage userEvent = new UserEventMessage()
                                {
                                    EventType = "SendUpdateStatus",
                                    Data = result
                                };
                                this.SendText(JsonConvert.SerializeObject(userEvent), this.Connections().FindByGuid(webSocketConnection.ConnectionInfo.Id));
                                break;
                            }
                            break;
                        }
                        result = new OperationResult()
                        {
                            Status = "mandatoryAgentUpdate",
                            Error = "Agent has been updated successfully",
                            Description = "Agent has been updated, but the running version differs from the expected one."
                        };
                        if (this.ShouldReconnect())
                        {
                            UserEventMessage userEvent = new UserEventMessage()
                            {
                                EventType = "SendUpdateStatus",
                                Data = result
                            };
                            this.SendText(JsonConvert.SerializeObject(userEvent), this.Connections().FindByGuid(webSocketConnection.ConnectionInfo.Id));
                            break;
                        }
                        break;
                }
                // Reached after all three cases that fall through, which marks the status as
                // reported.
                SettingsStore.GetSettings().AgentUpdateStatus = string.Empty;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to send agent update status.");
            }
        }

        /// <summary>
        /// Answers "startup". Any pending update status is sent first. The SessionId is then
        /// matched against the connection's stored name and the closed-session list, which gives
        /// three cases: first registration, reconnection, or a plain empty reply.
        /// </summary>
        private void RegisterStartup(WebSocketMessage webSocketMessage)
        {
            this.ReportUpdateStatus(webSocketMessage.Connection);
            // The exception here is thrown inside the Task.Run started by HandleMessage. It ends
            // that task, and no error reply is sent.
            SessionStartupMessage startup = JsonConvert.DeserializeObject<SessionStartupMessage>(webSocketMessage.Data) ?? throw new Exception("Command not valid or empty data.");
            AgentStartupMessage message = new AgentStartupMessage();
            // First registration: the connection is stored, has no name yet, and its SessionId was
            // not recorded by an earlier close.
            if (this.Connections().ContainsGuid(webSocketMessage.Connection.ConnectionInfo.Id) && string.IsNullOrEmpty(this.Connections().GetName(webSocketMessage.Connection.ConnectionInfo.Id)) && !this.ClosedSessionIds().Contains(startup.SessionId))
            {
                this.Connections().SetName(webSocketMessage.Connection.ConnectionInfo.Id, startup.SessionId);
                // The connection found by Guid should be the sender. Only then does the reply
                // carry the running version and the UniqueId read from the local-machine registry.
                // That value stays null when the key or value is missing.
                if (this.Connections().FindByGuid(webSocketMessage.Connection.ConnectionInfo.Id).ConnectionInfo.Id == webSocketMessage.Connection.ConnectionInfo.Id)
                {
                    message.Version = CoreCommon.GetAssemblyVersion();
                    using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Ingenico\\Next Gen POS Services"))
                        message.AgentIdentifier = registryKey?.GetValue("UniqueId")?.ToString();
                    this.SendJsonMessage(message, webSocketMessage.Connection);
                    string data = "POS app request successfully received and processed. Agent version is " + message.Version + " and Agent Unique ID is " + message.AgentIdentifier;
                    this.SendNotification("startup", "Agent responded successfully.", data, webSocketMessage.Connection);
                }
                else
                {
                    // The version and identifier fields of the startup message stay unset in this
                    // branch.
                    this.SendJsonMessage(message, webSocketMessage.Connection);
                    this.SendNotification("startup", "Agent responded successfully.", "Agent responded successfully. Previous session was closed abruptly. TCP server will be restarted.", webSocketMessage.Connection);
                }
            }
            else if (this.ClosedSessionIds().Contains(startup.SessionId))
            {
                this.Connections().SetName(webSocketMessage.Connection.ConnectionInfo.Id, startup.SessionId);
                lock (this.ClosedSessionIds()) this.ClosedSessionIds().Remove(startup.SessionId);
                this.SendJsonMessage(message, webSocketMessage.Connection);
                this.SendNotification("startup", "Agent responded successfully.", "Agent responded successfully. Reconnection detected and no TCP server restart was initiated.", webSocketMessage.Connection);
            }
            else
                this.SendJsonMessage(message, webSocketMessage.Connection);
        }

        private void UpdateAgent(WebSocketMessage webSocketMessage)
        {
            // Runs inline on HandleMessage's thread, so the throws here become error replies from
            // that method's catch. Null data is rejected.
            UpgradeMessage upgrade = JsonConvert.DeserializeObject<UpgradeMessage>(webSocketMessage.Data) ?? throw new Exception("Command not valid or empty data.");
            // An empty installer name, version or URL ends the command silently with no reply. A
            // null in one of them throws on Length, which HandleMessage reports.
            if (upgrade.InstallerName.Length <= 0 || upgrade.UpdateVersion.Length <= 0 || upgrade.DownloadUrl.Length <= 0)
                return;
            // Applies the DataAnnotations attributes on UpgradeMessage with validateAllProperties
            // true. Any failing property rejects the whole update.
            if (!Validator.TryValidateObject(upgrade, new ValidationContext(upgrade), null, true))
                throw new Exception("Update message failed to meet the validation criteria.");
            Log.WriteInfoLog("Agent requested to be updated from version " + CoreCommon.GetAssemblyVersion() + " to " + upgrade.UpdateVersion);
            // The download and install run in the background and are not awaited, so the sender
            // gets no reply when the update finishes or fails.
            Task.Run(async () => await AgentUpdater.DownloadAndInstallAsync(upgrade.InstallerName, upgrade.UpdateVersion, upgrade.DownloadUrl));
        }

        /// <summary>
        /// Sends a notification to every connection first, then asks ListenerConfig to restart the
        /// service.
        /// </summary>
        private void ShutDownAgent()
        {
            foreach (IWebSocketConnection webSocketConnection in this.Connections().RowCount())
                this.SendNotification("shutDownAgent", "Agen will be shutdown.", "Shutting down " + SettingsStore.GetSettings().ServiceName + ".", webSocketConnection);
            ListenerConfig.RestartService();
        }

        private void ForwardInterfaceScripts(WebSocketMessage webSocketMessage)
        {
            // Records the sender's Guid on the message before passing it on, together with the
            // sender's table id. A null body throws inside the task and nothing is forwarded.
            InterfaceScriptsMessage scriptsMessage = JsonConvert.DeserializeObject<InterfaceScriptsMessage>(webSocketMessage.Data) ?? throw new Exception("Command not valid or empty data.");
            scriptsMessage.OriginConnectionId = webSocketMessage.Connection.ConnectionInfo.Id;
            this.ProcessHandler().SendMessageToDesktopInterface(scriptsMessage, ((ConnectionTableBase)this.Connections()).GetIdByGuid(webSocketMessage.Connection.ConnectionInfo.Id));
        }

        private void ForwardFetchData(WebSocketMessage webSocketMessage)
        {
            // Same forwarding pattern as ForwardInterfaceScripts, for fetchData.
            FetchDataMessage fetchMessage = JsonConvert.DeserializeObject<FetchDataMessage>(webSocketMessage.Data) ?? throw new Exception("Command not valid or empty data.");
            fetchMessage.OriginConnectionId = webSocketMessage.Connection.ConnectionInfo.Id;
            this.ProcessHandler().SendMessageToDesktopInterface(fetchMessage, ((ConnectionTableBase)this.Connections()).GetIdByGuid(webSocketMessage.Connection.ConnectionInfo.Id));
        }

        private void ForwardMinimizeWindow(WebSocketMessage webSocketMessage)
        {
            // Same forwarding pattern, for minimizeWindow.
            MinimizeWindowMessage minimizeMessage = JsonConvert.DeserializeObject<MinimizeWindowMessage>(webSocketMessage.Data) ?? throw new Exception("Command not valid or empty data.");
            minimizeMessage.OriginConnectionId = webSocketMessage.Connection.ConnectionInfo.Id;
            this.ProcessHandler().SendMessageToDesktopInterface(minimizeMessage, ((ConnectionTableBase)this.Connections()).GetIdByGuid(webSocketMessage.Connection.ConnectionInfo.Id));
        }

        private void ForwardMaximizeWindow(WebSocketMessage webSocketMessage)
        {
            // Same forwarding pattern, for maximizeWindow.
            MaximizeWindowMessage maximizeMessage = JsonConvert.DeserializeObject<MaximizeWindowMessage>(webSocketMessage.Data) ?? throw new Exception("Command not valid or empty data.");
            maximizeMessage.OriginConnectionId = webSocketMessage.Connection.ConnectionInfo.Id;
            this.ProcessHandler().SendMessageToDesktopInterface(maximizeMessage, ((ConnectionTableBase)this.Connections()).GetIdByGuid(webSocketMessage.Connection.ConnectionInfo.Id));
        }

        private void ForwardCenterWindow(WebSocketMessage webSocketMessage)
        {
            // Same forwarding pattern, for centerWindow.
            CenterWindowMessage centerMessage = JsonConvert.DeserializeObject<CenterWindowMessage>(webSocketMessage.Data) ?? throw new Exception("Command not valid or empty data.");
            centerMessage.OriginConnectionId = webSocketMessage.Connection.ConnectionInfo.Id;
            this.ProcessHandler().SendMessageToDesktopInterface(centerMessage, ((ConnectionTableBase)this.Connections()).GetIdByGuid(webSocketMessage.Connection.ConnectionInfo.Id));
        }

        private void ForwardFocusWindow(WebSocketMessage webSocketMessage)
        {
            // Same forwarding pattern, for focusWindow.
            FocusWindowMessage focusMessage = JsonConvert.DeserializeObject<FocusWindowMessage>(webSocketMessage.Data) ?? throw new Exception("Command not valid or empty data.");
            focusMessage.OriginConnectionId = webSocketMessage.Connection.ConnectionInfo.Id;
            this.ProcessHandler().SendMessageToDesktopInterface(focusMessage, ((ConnectionTableBase)this.Connections()).GetIdByGuid(webSocketMessage.Connection.ConnectionInfo.Id));
        }

        private void RejectUnknownCommand(WebSocketMessage webSocketMessage)
        {
            // Echoes the unmatched command name in both the error and the description, and sends
            // the reply to the connection that sent it.
            this.SendError(webSocketMessage.Command, "Command not found " + webSocketMessage.Command, webSocketMessage.Command + " could not be found, therefore, has not been processed.", webSocketMessage.Connection);
        }
    }
}
