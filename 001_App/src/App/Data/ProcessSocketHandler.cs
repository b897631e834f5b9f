/*
 * Hosts a WebSocket server for local helper processes and records each connection in a
 * ProcessTable with its messaging port and process type. It relays their traffic through a
 * separate WebSocketService supplied by SetConnectionRouter. A new connection is stored as Unknown
 * and is sent a StartupMessage. Its first message must carry the CloseSocket command and a
 * RelatedProcessType field, which sets its type; after that, messages from DesktopInterface
 * connections are forwarded either to a router socket by Id or to the router's client on the same
 * messaging port. A closing or failing connection may relaunch the desktop interface, and an error
 * when the table is empty restarts the whole server. All sends, to any socket, go through one
 * shared semaphore.
 */
using Agent;
using Common.JsonMessage;
using static Core.Structures.InterProcessCommunicationMessages;
using Core.Utilities;
using Core.Websocket.Structures;
using Fleck;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace App.Data
{
    internal class ProcessSocketHandler : WebSocketHostBase
    {
        /// <summary>
        /// Target for forwarded desktop-interface messages; it stays null until SetConnectionRouter
        /// is called, and forwarding before then throws inside RouteMessage, which logs the error.
        /// </summary>
        private WebSocketService connectionRouter;


        /// <summary>
        /// A one-slot semaphore shared by every connection, so only one Send is in progress at a
        /// time across the handler, even though HandleMessage runs its work on thread-pool tasks
        /// that may send at the same moment.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Maps each connection id to its socket, messaging port and process type; every lookup in
        /// this class goes through it.
        /// </summary>
        readonly ProcessTable connectionManager;

        public ProcessSocketHandler(string name, ListenerConfig server, CertificateDownloader device) : base(name, server, device)
        {
            connectionManager = new ProcessTable();
        }

        private ProcessTable Connections => connectionManager;

        public void SetConnectionRouter(WebSocketService relatedPort)
        {
            connectionRouter = relatedPort;
        }

        /// <summary>
        /// True only while the table still holds at least one row; OnError uses this to choose
        /// between relaunching one process and restarting the whole server.
        /// </summary>
        public override bool ShouldReconnect()
        {
            return ((IConnectionCount)Connections).RowCount() > 0;
        }

        /// <summary>
        /// Sends a ShutdownMessage to each available connection, then blocks the calling thread for
        /// one second before returning.
        /// </summary>
        public void BroadcastStatusToAll()
        {
            foreach (var socket in Connections.RowCount().Where(d => d.IsAvailable))
            {
                var message = new ShutdownMessage();
                SendJson(message, socket);
            }

            Thread.Sleep(1000);
        }

        /// <summary>
        /// Works like BroadcastStatusToAll but only for the available connections registered under
        /// the given messaging port.
        /// </summary>
        public override void StartOnPort(int messagingPort)
        {
            foreach (var socket in Connections.FindConnectionsById(messagingPort).Where(d => d.IsAvailable))
            {
                var message = new ShutdownMessage();
                SendJson(message, socket);
            }

            Thread.Sleep(1000);
        }

        /// <summary>
        /// If no DesktopInterface connection exists for the port, this starts one, sleeps six
        /// seconds and looks it up again. If there is still none, SendText gets null, logs the
        /// error and drops the command.
        /// </summary>
        public void SendMessageToDesktopInterface(JsonMessage command, int messagingPort)
        {
            try
            {
                var socket = Connections.FindConnection(messagingPort, RelatedProcessType.DesktopInterface);
                if (socket == null)
                {
                    DesktopProcessController.StartDesktopInterface(messagingPort, SettingsStore.GetSettings().DesktopInterfaceFileName, SettingsStore.GetSettings().DesktopInterfaceProcessName, true);

                    Thread.Sleep(6000);
                    socket = Connections.FindConnection(messagingPort, RelatedProcessType.DesktopInterface);
                }

                SendText(JsonConvert.SerializeObject(command), socket);
            }
            catch (Exception e)
            {
                Common.Log.Log.LogException(e, $"{nameof(ProcessSocketHandler)}");
            }
        }

        protected override void OnConnectionOpened(IWebSocketConnection socket)
        {
            // The messaging port comes from the client's TCP port through ClientIdResolver.A and
            // is stored with the connection so later messages can be routed by port.
            var messagingPort = ClientIdResolver.A(socket.ConnectionInfo.ClientPort);

            // A connection already in the table is kept with its current type; a new one stays
            // Unknown until RegisterConnection reads its first message.
            if (!Connections.ContainsProcess(socket.ConnectionInfo.Id))
            {
                if (!Connections.AddProcess(socket, messagingPort, RelatedProcessType.Unknown))
                {
                    // This exception is not caught here, so it leaves the open handler.
                    throw new Exception(
                        $"Cannot determine the type of socket that wishes to connect, assigned messaging port: {messagingPort}");
                }
            }

            // Flattens all headers into one log string, for example "[Header:Host Value:localhost]
            // [Header:Origin Value:x] ".
            var headers = socket.ConnectionInfo.Headers.Aggregate(String.Empty,
                                                 (current, header) => current + $"[Header:{header.Key} Value:{header.Value}] ");

            Common.Log.Log.WriteInfoLog($"{nameof(ProcessSocketHandler)} - Socket opened, id: {socket.ConnectionInfo.Id}, path: " +
                                        $"{socket.ConnectionInfo.Path}, ipAddress: " +
                                        $"{socket.ConnectionInfo.ClientIpAddress}, clientPort: {socket.ConnectionInfo.ClientPort} headers: {headers}");

            // Every opened connection gets a StartupMessage, including one that was already in the
            // table.
            SendJson(new StartupMessage(), socket);
        }

        protected override void OnConnectionClosed(IWebSocketConnection socket)
        {
            // The port and type are read before the guard below, so they hold the values stored
            // for this connection for the log line and the relaunch.
            var messagingPort = ((ConnectionTableBase)Connections).GetIdByGuid(socket.ConnectionInfo.Id);
            var relatedProcessType = Connections.GetProcessType(socket.ConnectionInfo.Id);
            if (!Connections.GetIdByGuid(socket.ConnectionInfo.Id))
            {
                return;
            }

            // Closes the server side as well if the socket still reports itself available.
            if (socket.IsAvailable)
            {
                socket.Close();
            }

            Common.Log.Log.WriteInfoLog($"{nameof(ProcessSocketHandler)} - Connection closed, messaging port: {messagingPort}" +
                                        $"{$"relatedProcessType: {relatedProcessType} socketId {socket.ConnectionInfo.Id}"}");
            // Whether anything is actually relaunched is decided in RestartProcessIfNeeded.
            RestartProcessIfNeeded(messagingPort, relatedProcessType);
        }

        protected override void OnError(Exception exception, IWebSocketConnection socket)
        {
            Common.Log.Log.LogException(exception, $"{nameof(ProcessSocketHandler)}");

            // The same steps as OnConnectionClosed up to the log line; only the recovery branch
            // below is different.
            var messagingPort = ((ConnectionTableBase)Connections).GetIdByGuid(socket.ConnectionInfo.Id);
            var relatedProcessType = Connections.GetProcessType(socket.ConnectionInfo.Id);
            if (!Connections.GetIdByGuid(socket.ConnectionInfo.Id))
            {
                return;
            }

            if (socket.IsAvailable)
            {
                socket.Close();
            }

            Common.Log.Log.WriteInfoLog($"{nameof(ProcessSocketHandler)} - Connection closed, messaging port: {messagingPort}" +
                                        $"{$"relatedProcessType: {relatedProcessType} socketId {socket.ConnectionInfo.Id}"}");

            // While other connections remain, only this process is relaunched. With an empty
            // table, all desktop processes are killed, the server is stopped and restarted on the
            // configured port, and then the desktop interfaces are relaunched, in that order.
            if (ShouldReconnect())
            {
                RestartProcessIfNeeded(messagingPort, relatedProcessType);
                return;
            }

            DesktopProcessController.KillDesktopProcesses();
            Stop();
            StartServer(SettingsStore.GetSettings().InterProgramCommunicationsListeningPort);
            DesktopProcessController.RelaunchDesktopInterfaces();
        }

        protected override void OnStop()
        {
            // This first pass only sends ShutdownMessage. The sockets are closed in a second pass
            // after a one-second pause.
            foreach (var socket in Connections.RowCount().Where(d => d.IsAvailable))
            {
                var message = new ShutdownMessage();
                SendJson(message, socket);
            }

            Thread.Sleep(1000);

            foreach (var socket in Connections.RowCount().Where(d => d.IsAvailable))
            {
                socket.Close();
            }
        }

        /// <summary>
        /// Dispatches on the stored process type and runs the work on the thread pool, so this
        /// method returns before the message is processed. Exceptions inside those tasks are caught
        /// by RouteMessage and RegisterConnection, not here.
        /// </summary>
        protected override void HandleMessage(WebSocketMessage message)
        {
            try
            {
                Common.Log.Log.WriteInfoLog($"{nameof(ProcessSocketHandler)} - Received message, id: {message.Connection.ConnectionInfo.Id} command: {message.Command}, " +
                                            $"relatedProcess: {Connections.GetProcessType(message.Connection.ConnectionInfo.Id)}, socket messaging port: {((ConnectionTableBase)Connections).GetIdByGuid(message.Connection.ConnectionInfo.Id)}");

                switch (Connections.GetProcessType(message.Connection.ConnectionInfo.Id))
                {
                    case RelatedProcessType.DesktopInterface:
                        Task.Run(() => RouteMessage(message));
                        break;
                    case RelatedProcessType.Unknown:
                        Task.Run(() => RegisterConnection(message));
                        break;
                    default:
                        // Any type other than the two handled is thrown here and logged by the
                        // catch below.
                        throw new Exception("An unexpected enum value has been put in an exclusive switch statement");
                }
            }
            catch (Exception e)
            {
                Common.Log.Log.LogException(e, $"{nameof(ProcessSocketHandler)}");
            }
        }

        /// <summary>
        /// Handles the first message from an Unknown connection. Any command other than CloseSocket
        /// is logged as an error and leaves the connection Unknown.
        /// </summary>
        private void RegisterConnection(WebSocketMessage message)
        {
            try
            {
                if (message.Command != nameof(WebSocketMessageCommand.CloseSocket))
                {
                    throw new Exception($"{nameof(ProcessSocketHandler)} - no connection closed message found id: {message.Connection.ConnectionInfo.Id}");
                }

                // The payload must be a JSON object, and a literal null payload is rejected here.
                var closeMessage = JsonConvert.DeserializeObject<Dictionary<string, object>>(message.Data)
                                   ?? throw new Exception($"Data regarding the connection closing message is null {nameof(RegisterConnection)}");


                RelatedProcessType processType;
                string processTypeString;
                // A missing RelatedProcessType key makes the indexer throw KeyNotFoundException,
                // which is logged. The string "DesktopInterface" selects that type, and any other
                // value, including a non-string, keeps the connection Unknown.
                if (closeMessage[nameof(RelatedProcessType)] is string type && type == nameof(RelatedProcessType.DesktopInterface))
                {
                    processType = RelatedProcessType.DesktopInterface;
                    processTypeString = nameof(RelatedProcessType.DesktopInterface);
                }
                else
                {
                    processType = RelatedProcessType.Unknown;
                    processTypeString = nameof(RelatedProcessType.Unknown);
                }

                Connections.SetProcessType(message.Connection.ConnectionInfo.Id, processType);

                Common.Log.Log.WriteInfoLog($"{nameof(ProcessSocketHandler)} - Received {nameof(WebSocketMessageCommand.CloseSocket)} message, id: {message.Connection.ConnectionInfo.Id} " +
                                            $"socketType: {processTypeString} socket associated messaging port: {((ConnectionTableBase)Connections).GetIdByGuid(message.Connection.ConnectionInfo.Id)}");
            }
            catch (Exception e)
            {
                Common.Log.Log.LogException(e, $"{nameof(ProcessSocketHandler)}");
            }
        }

        /// <summary>
        /// Forwards the raw message text unchanged; the parsed dictionary is used only to choose
        /// the target.
        /// </summary>
        private void RouteMessage(WebSocketMessage message)
        {
            try
            {
                var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(message.Data) ??
                           throw new Exception($"Data regarding the connection closing message is null {nameof(RegisterConnection)}");

                // A payload with an Id goes to the router socket with that Guid. A non-Guid Id
                // makes Guid.Parse throw, and the error is logged.
                if (data.TryGetValue(nameof(JsonMessage.Id), out var id))
                {
                    ForwardToSocket(message.Data, Guid.Parse(id.ToString() ?? string.Empty));
                }
                else
                {
                    // RestrictedMessage is false when the key is absent. A JSON true becomes
                    // "True" through ToString, and bool.Parse accepts that; a non-boolean value
                    // throws and is logged.
                    bool allowPosTerminalManagementDaemon = data.TryGetValue(nameof(JsonMessage.RestrictedMessage), out var allowRestrictedMessageValue) && bool.Parse(allowRestrictedMessageValue.ToString() ?? "false");
                    ForwardToMessagingPort(message.Data, message.Connection.ConnectionInfo.Id, allowPosTerminalManagementDaemon);
                }
            }
            catch (Exception e)
            {
                Common.Log.Log.LogException(e, $"{nameof(ProcessSocketHandler)}");
            }
        }

        /// <summary>
        /// Does nothing when the port is not in ClientIdResolver.a(), when the host is stopping, or
        /// when that port's session is locked. For an Unknown process nothing is relaunched either.
        /// </summary>
        private void RestartProcessIfNeeded(int messagingPort, RelatedProcessType allowedProcess)
        {
            if (!ClientIdResolver.a().Contains(messagingPort) || base.GetContext().IsStopping || base.GetContext().IsSessionLocked(messagingPort))
            {
                return;
            }

            switch (allowedProcess)
            {
                case RelatedProcessType.DesktopInterface:
                    DesktopProcessController.StartDesktopInterface(messagingPort, SettingsStore.GetSettings().DesktopInterfaceFileName,
                        SettingsStore.GetSettings().DesktopInterfaceProcessName, true);
                    break;
                case RelatedProcessType.Unknown:
                    break;
                default:
                    // Raised to the caller, OnConnectionClosed or OnError, neither of which
                    // catches it.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void SendJson(JsonMessage command, IWebSocketConnection socket)
        {
            SendText(JsonConvert.SerializeObject(command), socket);
        }

        /// <summary>
        /// Never throws to its caller: a null socket or a failed send is logged. An unavailable
        /// socket only gets an error log line, and the message is dropped.
        /// </summary>
        private void SendText(string message, IWebSocketConnection socket)
        {
            try
            {
                if (socket == null)
                {
                    throw new Exception($"{nameof(ProcessSocketHandler)} - dataSocket is null.");
                }

                if (socket.IsAvailable)
                {
                    // The lock is taken only for available sockets and is held until Send
                    // finishes, because of the blocking Wait, so a slow receiver delays sends to
                    // every other socket.
                    sendLock.Wait();
                    try
                    {
                        socket.Send(message).Wait();
                    }
                    finally
                    {
                        sendLock.Release();
                    }

                    return;
                }

                Common.Log.Log.WriteErrorLog($"{nameof(ProcessSocketHandler)} - The webSocket is not in the open state, id: {socket.ConnectionInfo.Id}");
            }
            catch (Exception e)
            {
                Common.Log.Log.LogException(e, nameof(ProcessSocketHandler));
            }
        }

        /// <summary>
        /// Routes by the messaging port stored for the sending connection, not by the router's own
        /// socket ids.
        /// </summary>
        private void ForwardToMessagingPort(string message, Guid socketId, bool sendToAssociatedPosTerminalManagementDaemonOnly = false)
        {
            var messagingPort = ((ConnectionTableBase)Connections).GetIdByGuid(socketId);
            // A negative value means the sender has no port mapping, and the message is dropped
            // without a log line.
            if (messagingPort < 0)
            {
                return;
            }

            if (this.connectionRouter.HasConnection(messagingPort))
            {
                this.connectionRouter.SendMessageToClient(message, messagingPort, sendToAssociatedPosTerminalManagementDaemonOnly);
            }
            else
            {
                Common.Log.Log.WriteInfoLog($"{nameof(ProcessSocketHandler)} - Cannot find a port regarding the given message port, portNumber: {messagingPort}");
            }
        }

        /// <summary>
        /// The Guid is an id in the router's connection set, not in this handler's table; if it is
        /// unknown, the message is only logged and dropped.
        /// </summary>
        private void ForwardToSocket(string message, Guid socketId)
        {
            var socket = this.connectionRouter.GetConnection(socketId);
            if (socket != null)
            {
                this.connectionRouter.SendText(message, socket);
            }
            else
            {
                Common.Log.Log.WriteInfoLog($"{nameof(ProcessSocketHandler)} - Cannot find a socket regarding the id, socketId: {socketId}");
            }
        }
    }
}
