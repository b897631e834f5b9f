/*
 * Runs a Windows service that, once settings are loaded and event-log sources are registered,
 * builds a socket handler, a payment listener and a web-socket service, and wires them to WMI
 * process watchers and network-change logging. A database gateway is then picked from settings.
 * Session lock and logoff events record the session id and start per-session listeners, while
 * logon and unlock clear the id and relaunch that session's desktop interface. Suspend and stop
 * share one teardown path, StopServices, which raises IsStopping so the network handlers go quiet.
 * Resume does not rebuild the components in place; it starts an external restart process instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using App.Data;
using Common.Log;
using Core.SystemInteraction.Network;
using Core.Utilities;
using nj;

namespace Agent
{
    /// <summary>
    /// The service instance passes itself to the components it builds, so they get access to its
    /// shared state, such as LockedSessionIds and IsStopping.
    /// </summary>
    internal class ListenerConfig : ServiceBase
    {
        /// <summary>
        /// The component fields are all assigned in OnStart and can stay null if start fails
        /// partway. databaseGateway and appSettings also stay null when neither gateway setting
        /// matches, which is why StopServices reaches them through null-conditional calls.
        /// </summary>
        private PaymentListener paymentListener;
        private WebSocketService webSocketService;
        private ProcessSocketHandler processSocketHandler;
        private ManagementEventWatcher processStartWatcher;
        private ManagementEventWatcher processStopWatcher;
        private CertificateDownloader certificateDownloader;
        private DatabaseGatewayBase databaseGateway;
        private AppSettings appSettings;
        /// <summary>
        /// Each semaphore allows one holder at a time, serialising repeats of the same kind of
        /// event; the logon and logoff paths use different semaphores and can overlap, so
        /// LockedSessionIds is read and changed under its own lock.
        /// </summary>
        private readonly SemaphoreSlim sessionLogonLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim sessionLogoffLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim resumeLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim suspendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Only Main creates the instance. It reads ServiceName from SettingsStore, so Main must
        /// call SettingsStore.Load before constructing it. AutoLog is off because the code writes
        /// its own entries through Log.
        /// </summary>
        private ListenerConfig()
        {
            ServiceName = SettingsStore.GetSettings().ServiceName;
            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = false;
            AutoLog = false;
            // Without these two flags the service control manager does not deliver OnPowerEvent or
            // OnSessionChange to this service.
            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
            Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            IsStopping = false;
            LockedSessionIds = new List<int>();
        }

        /// <summary>
        /// This list is shared between the session handlers and IsSessionLocked, and it is guarded
        /// by locking on the list object itself. Adds are not deduplicated, so a session id can
        /// appear more than once.
        /// </summary>
        public List<int> LockedSessionIds { get; }

        /// <summary>
        /// The only code that sets this is StopServices, which sets it to true and never back.
        /// After a resume, the service is restarted through RestartService rather than reset in
        /// place.
        /// </summary>
        internal bool IsStopping { get; private set; }

        internal string Version { get; }

        /// <summary>
        /// This starts as true and becomes false only when AddHostsFileEntry fails. It also stays
        /// true when the entry was already present, so certificate download then still runs.
        /// </summary>
        private static bool HostsEntryAdded { get; set; } = true;

        /// <summary>
        /// This snapshot is taken when the type is initialised and is the baseline CompareInterface
        /// matches against. OnNetworkAddressChanged replaces its contents after each successful
        /// comparison.
        /// </summary>
        private static List<NetworkInterface> KnownNetworkInterfaces { get; } = NetworkInterface.GetAllNetworkInterfaces().ToList();

        /// <summary>
        /// Settings are loaded first because every later step reads them. A failure to create the
        /// custom event-viewer view is caught separately, so the service still runs.
        /// ServiceBase.Run blocks until the service stops. The outer catch also covers failures
        /// from Load or from log creation.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                SettingsStore.Load();
                Log.CreateEventSources(new[] { SettingsStore.GetSettings().CoreLogName, SettingsStore.GetSettings().DesktopInterfaceLogName, SettingsStore.GetSettings().IngenicoLibraryLogName });
                Log.CreateLog(SettingsStore.GetSettings().CoreLogName);
                try
                {
                    Log.CreateEventViewerCustomView(SettingsStore.GetSettings().ServiceId, Assembly.GetExecutingAssembly().GetName().Version.ToString(), new[] { SettingsStore.GetSettings().DesktopInterfaceLogName, SettingsStore.GetSettings().IngenicoLibraryLogName, SettingsStore.GetSettings().ServiceName, SettingsStore.GetSettings().CoreLogName, SettingsStore.GetSettings().WixBundleName });
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, ResourceStrings.CustomViewCreationFailed());
                }
                ServiceBase.Run(new ListenerConfig());
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.ServiceRunFailed() + SettingsStore.GetSettings().ServiceName);
            }
        }

        /// <summary>
        /// This starts the restart process and returns at once without waiting for it. The command
        /// line is built from resource strings, with the service id inserted twice. If the start
        /// fails, the exception is logged and the current process exits with code 1, so there is no
        /// path where the service keeps running after a failed restart.
        /// </summary>
        internal static void RestartService()
        {
            try
            {
                Log.WriteInfoLog(ResourceStrings.RestartingService());
                Process process = new Process();
                process.StartInfo.FileName = ResourceStrings.RestartProcessFileName();
                process.StartInfo.Arguments = ResourceStrings.RestartArgumentsPrefix() + SettingsStore.GetSettings().ServiceId + ResourceStrings.RestartArgumentsMiddle() + SettingsStore.GetSettings().ServiceId + ResourceStrings.RestartArgumentsSuffix();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.Verb = ResourceStrings.RunAsVerb();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.RestartFailed());
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// The read takes the same lock as the session handlers, so a query never sees the list
        /// halfway through Add or RemoveAll.
        /// </summary>
        internal bool IsSessionLocked(int sessionId)
        {
            lock (LockedSessionIds) return LockedSessionIds.Contains(sessionId);
        }

        /// <summary>
        /// Construction order matters here. The hosts entry is written before certificate download.
        /// The downloader is created even when the download is skipped, because it is handed to
        /// both socket services. The socket handler and payment listener must exist before the
        /// web-socket service that takes them. The process watchers start only after
        /// paymentListener is set, since their handlers call it. Any exception is logged and
        /// rethrown, so the service control manager reports a failed start.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                Log.WriteInfoLog(SettingsStore.GetSettings().ServiceName + ResourceStrings.ServiceStartedSuffix() + Environment.NewLine + Environment.NewLine + ResourceStrings.VersionLabel() + CoreCommon.GetAssemblyVersion() + Environment.NewLine + ResourceStrings.SystemInfoLabel() + CoreCommon.GetFirstWmiPropertyValue());
                try
                {
                    // Raising the priority can fail when the account lacks the needed right. That
                    // failure is logged and start-up continues at normal priority.
                    Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, ResourceStrings.PriorityChangeFailed());
                }
                AgentUpdater.CheckAgentVersion();
                AddHostsFileEntry(SettingsStore.GetSettings().HostFileWebsocketsAddition);
                certificateDownloader = new CertificateDownloader();
                // For example, if the hosts file cannot be read or appended, HostsEntryAdded is
                // false and the certificate download is skipped, while the rest of start-up
                // continues.
                if (HostsEntryAdded)
                {
                    certificateDownloader.DownloadWithRetry();
                }
                processSocketHandler = new ProcessSocketHandler(SettingsStore.GetSettings().InterProgramCommunicationsListeningPort, this, certificateDownloader);
                DesktopProcessController.RelaunchDesktopInterfaces();
                paymentListener = new PaymentListener(this);
                webSocketService = new WebSocketService(SettingsStore.GetSettings().CoreListeningPort, this, paymentListener, certificateDownloader, processSocketHandler);
                StartProcessWatchers();
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                // Eaglesoft is checked first, so it wins if both settings match. If neither
                // matches, the return leaves appSettings and databaseGateway null, but every
                // component already started keeps running.
                if (SettingsStore.GetSettings().EaglesoftConfig == ResourceStrings.EaglesoftEnabledValue())
                {
                    databaseGateway = new VersionedDatabaseConnector();
                }
                else if (SettingsStore.GetSettings().DentrixConfig == ResourceStrings.DentrixEnabledValue())
                {
                    databaseGateway = new DentrixPatientService();
                }
                else
                {
                    return;
                }
                // AppSettings is given the gateway, and the gateway is then given the settings
                // object back. The gateway only gets this back-reference after the settings object
                // is built.
                appSettings = new AppSettings(this, databaseGateway);
                databaseGateway.SetSettings(appSettings);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, SettingsStore.GetSettings().ServiceName + ResourceStrings.ServiceStartFailedSuffix());
                throw;
            }
        }

        /// <summary>
        /// Stop goes through the normal stop path into OnStop, so a system shutdown and a manual
        /// stop run the same teardown.
        /// </summary>
        protected override void OnShutdown()
        {
            Stop();
        }

        /// <summary>
        /// Teardown errors are logged and swallowed so the stop still completes. The stopped
        /// message is written in every case.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                StopServices();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.ServiceStopFailed());
            }
            Log.WriteInfoLog(SettingsStore.GetSettings().ServiceName + ResourceStrings.ServiceStoppedSuffix());
        }

        /// <summary>
        /// Suspend tears down every component through StopServices. Any of the three resume
        /// statuses restarts the whole service, because teardown has already set IsStopping and
        /// stopped the listeners. Query, battery, power-status and OEM notifications are only
        /// logged, and the base result is returned for every handled status.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Log.WriteInfoLog(string.Format(ResourceStrings.PowerEventFormat(), powerStatus));
            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:
                    suspendLock.Wait();
                    try
                    {
                        StopServices();
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, ResourceStrings.SuspendFailed());
                    }
                    finally
                    {
                        suspendLock.Release();
                    }
                    break;
                case PowerBroadcastStatus.ResumeCritical:
                case PowerBroadcastStatus.ResumeSuspend:
                case PowerBroadcastStatus.ResumeAutomatic:
                    resumeLock.Wait();
                    try
                    {
                        Log.WriteInfoLog(ResourceStrings.ResumingService());
                        // RestartService catches its own start failure and exits. This catch
                        // covers failures that happen before that call, such as in logging.
                        RestartService();
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, ResourceStrings.RestartFailed());
                        Environment.Exit(1);
                    }
                    finally
                    {
                        resumeLock.Release();
                    }
                    break;
                case PowerBroadcastStatus.QuerySuspend:
                case PowerBroadcastStatus.QuerySuspendFailed:
                case PowerBroadcastStatus.BatteryLow:
                case PowerBroadcastStatus.PowerStatusChange:
                case PowerBroadcastStatus.OemEvent:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(ResourceStrings.PowerStatusParameterName(), powerStatus, null);
            }
            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Session ids of zero or below are logged but otherwise ignored, and in Windows session 0
        /// is the non-interactive services session. Console and remote connect or disconnect
        /// changes are also ignored.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            Log.WriteInfoLog(ResourceStrings.SessionChangeHeader() + Environment.NewLine + Environment.NewLine + string.Format(ResourceStrings.SessionIdFormat(), changeDescription.SessionId, Environment.NewLine) + string.Format(ResourceStrings.SessionReasonFormat(), changeDescription.Reason));
            if (changeDescription.SessionId <= 0)
            {
                return;
            }
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                case SessionChangeReason.SessionUnlock:
                    sessionLogonLock.Wait();
                    try
                    {
                        // RemoveAll drops every copy of the id. For example, two lock events for
                        // session 3 leave the list as [3, 3], and one unlock empties it.
                        lock (LockedSessionIds) LockedSessionIds.RemoveAll(sessionId => sessionId == changeDescription.SessionId);
                        // The id is removed before the relaunch, so a lookup through
                        // IsSessionLocked during the relaunch already reports the session as
                        // unlocked.
                        DesktopProcessController.RelaunchDesktopInterface(changeDescription.SessionId);
                    }
                    finally
                    {
                        sessionLogonLock.Release();
                    }
                    break;
                case SessionChangeReason.SessionLogoff:
                case SessionChangeReason.SessionLock:
                    sessionLogoffLock.Wait();
                    try
                    {
                        // The id is recorded before either listener starts, so IsSessionLocked is
                        // already true while they come up.
                        lock (LockedSessionIds) LockedSessionIds.Add(changeDescription.SessionId);
                        try
                        {
                            // The session id is passed to StartOnPort on both the socket handler
                            // and the web-socket service. Each call has its own try, so a failure
                            // in the first does not skip the second.
                            processSocketHandler.StartOnPort(changeDescription.SessionId);
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(ex, ResourceStrings.ProcessHandlerSessionFailed());
                        }
                        try
                        {
                            ((WebSocketHostBase)webSocketService)?.StartOnPort(changeDescription.SessionId);
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(ex, ResourceStrings.WebSocketSessionFailed());
                        }
                    }
                    finally
                    {
                        sessionLogoffLock.Release();
                    }
                    break;
                case SessionChangeReason.ConsoleConnect:
                case SessionChangeReason.ConsoleDisconnect:
                case SessionChangeReason.RemoteConnect:
                case SessionChangeReason.RemoteDisconnect:
                case SessionChangeReason.SessionRemoteControl:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The hosts path is built under the system folder. The check is a plain substring test
        /// against the whole file, so any existing occurrence of the entry text stops the append.
        /// Otherwise one line, a prefix plus the entry, is appended. Any read or write failure is
        /// logged and clears HostsEntryAdded.
        /// </summary>
        private static void AddHostsFileEntry(string entry)
        {
            try
            {
                string hostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), ResourceStrings.HostsFileRelativePath());
                if (File.ReadAllText(hostsPath).Contains(entry))
                {
                    Log.WriteInfoLog(ResourceStrings.HostsEntryExists());
                    return;
                }
                using (StreamWriter writer = File.AppendText(hostsPath))
                {
                    Log.WriteInfoLog(ResourceStrings.AddingHostsEntry());
                    writer.WriteLine(ResourceStrings.HostsEntryPrefix() + entry);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.HostsFileUpdateFailed());
                HostsEntryAdded = false;
            }
        }

        /// <summary>
        /// Each current interface is sorted into new, changed or unchanged against the snapshot.
        /// The description stays empty unless at least one interface is new or changed; unchanged
        /// ones are listed only alongside those. Interfaces present only in the old snapshot are
        /// not reported. For example, with a known list of Ethernet Up and a current list of
        /// Ethernet Down plus Wi-Fi Up, Ethernet is listed as changed and Wi-Fi as new.
        /// </summary>
        private static void DescribeInterfaceChanges(NetworkInterface[] networkInterfaces, out string description)
        {
            string newInterfaces = string.Empty;
            string changedInterfaces = string.Empty;
            string unchangedInterfaces = string.Empty;
            description = string.Empty;
            foreach (NetworkInterface networkInterface in networkInterfaces)
            {
                NetworkInterface previousInterface;
                bool statusChanged;
                string interfaceDescription;
                CompareInterface(networkInterface, out previousInterface, out statusChanged, out interfaceDescription);
                if (previousInterface == null)
                {
                    newInterfaces += interfaceDescription;
                }
                else if (statusChanged)
                {
                    changedInterfaces += interfaceDescription;
                }
                else
                {
                    unchangedInterfaces += interfaceDescription;
                }
            }
            if (!string.IsNullOrWhiteSpace(changedInterfaces) || !string.IsNullOrWhiteSpace(newInterfaces))
            {
                description = ResourceStrings.InterfaceChangesHeader() + Environment.NewLine
                    + (!string.IsNullOrWhiteSpace(newInterfaces) ? ResourceStrings.NewInterfacesLabel() + newInterfaces : string.Empty)
                    + (!string.IsNullOrWhiteSpace(changedInterfaces) ? ResourceStrings.ChangedInterfacesLabel() + changedInterfaces : string.Empty)
                    + (!string.IsNullOrWhiteSpace(unchangedInterfaces) ? ResourceStrings.UnchangedInterfacesLabel() + unchangedInterfaces : string.Empty);
            }
        }

        /// <summary>
        /// The previous interface is matched by name. SingleOrDefault throws if two known
        /// interfaces share a name, and the caller's catch logs that. For a new interface the
        /// comparison is against null, so statusChanged is true, but it is then treated as new. The
        /// old-to-new status text is used only for a matched interface whose status differs.
        /// </summary>
        private static void CompareInterface(NetworkInterface networkInterface, out NetworkInterface previousInterface, out bool statusChanged, out string description)
        {
            previousInterface = KnownNetworkInterfaces.SingleOrDefault(known => known.Name.Equals(networkInterface.Name));
            statusChanged = !networkInterface.OperationalStatus.Equals(previousInterface?.OperationalStatus);
            string status = previousInterface != null && statusChanged
                ? string.Format(ResourceStrings.StatusChangeFormat(), previousInterface.OperationalStatus, networkInterface.OperationalStatus)
                : networkInterface.OperationalStatus.ToString();
            description = string.Format(ResourceStrings.InterfaceDescriptionFormat(), networkInterface.Name, networkInterface.NetworkInterfaceType, status, Environment.NewLine);
        }

        /// <summary>
        /// This builds one block per connected network, with its name followed by the fields of
        /// every connection and a blank line after each. It returns an empty string when nothing is
        /// connected.
        /// </summary>
        private static string GetConnectedNetworksDescription()
        {
            NetworkCollection networks = NetworkListManager.GetNetworks(NetworkConnectivityLevels.Connected);
            string description = string.Empty;
            foreach (Network network in networks)
            {
                // A network still being identified has no name yet, so it is left out.
                if (network.Name.Equals(ResourceStrings.IdentifyingNetworkName()))
                {
                    continue;
                }
                description = description + ResourceStrings.NetworkNamePrefix() + network.Name + ResourceStrings.NetworkNameSuffix() + Environment.NewLine + ResourceStrings.ConnectionsHeader() + Environment.NewLine;
                foreach (NetworkConnection connection in network.Connections)
                {
                    description = description
                        + ResourceStrings.AdapterIdLabel() + connection.AdapterId.ToString() + Environment.NewLine
                        + ResourceStrings.ConnectionIdLabel() + connection.ConnectionId.ToString() + Environment.NewLine
                        + ResourceStrings.ConnectivityLabel() + connection.Connectivity.ToString() + Environment.NewLine
                        + ResourceStrings.DomainTypeLabel() + connection.DomainType.ToString() + Environment.NewLine
                        + ResourceStrings.IsConnectedLabel() + connection.IsConnected.ToString() + Environment.NewLine
                        + ResourceStrings.IsConnectedToInternetLabel() + connection.IsConnectedToInternet.ToString() + Environment.NewLine
                        + Environment.NewLine;
                }
            }
            return description;
        }

        /// <summary>
        /// Both watchers raise their events on threads owned by the management classes, not on the
        /// service thread.
        /// </summary>
        private void StartProcessWatchers()
        {
            WqlEventQuery startQuery = new WqlEventQuery(ResourceStrings.ProcessStartQuery());
            processStartWatcher = new ManagementEventWatcher(startQuery);
            processStartWatcher.EventArrived += OnProcessStarted;
            processStartWatcher.Start();
            WqlEventQuery stopQuery = new WqlEventQuery(ResourceStrings.ProcessStopQuery());
            processStopWatcher = new ManagementEventWatcher(stopQuery);
            processStopWatcher.EventArrived += OnProcessStopped;
            processStopWatcher.Start();
        }

        /// <summary>
        /// The null checks cover a teardown that runs before OnStart reached StartProcessWatchers.
        /// </summary>
        private void StopProcessWatchers()
        {
            processStartWatcher?.Stop();
            processStopWatcher?.Stop();
        }

        /// <summary>
        /// Each property of the event's target instance is scanned for the process-name property.
        /// The process counts as a match when its name contains the watched name as a substring.
        /// The listener call is queued with Task.Run so the WMI callback returns quickly, and the
        /// loop ends at the first match.
        /// </summary>
        private void OnProcessStarted(object sender, EventArrivedEventArgs e)
        {
            foreach (PropertyData property in ((ManagementBaseObject)e.NewEvent[ResourceStrings.TargetInstanceKey()]).Properties)
            {
                if (property.Name == ResourceStrings.ProcessNamePropertyName() && property.Value.ToString().Contains(ResourceStrings.WatchedProcessName()))
                {
                    Task.Run(() => paymentListener.HandleProcessStarted());
                    return;
                }
            }
        }

        /// <summary>
        /// This mirrors OnProcessStarted, but for process end events, and passes false to the
        /// listener.
        /// </summary>
        private void OnProcessStopped(object sender, EventArrivedEventArgs e)
        {
            foreach (PropertyData property in ((ManagementBaseObject)e.NewEvent[ResourceStrings.TargetInstanceKey()]).Properties)
            {
                if (property.Name == ResourceStrings.ProcessNamePropertyName() && property.Value.ToString().Contains(ResourceStrings.WatchedProcessName()))
                {
                    Task.Run(() => paymentListener.HandleProcessStopped(false));
                    return;
                }
            }
        }

        /// <summary>
        /// During teardown the handler returns at once, so nothing is logged while the components
        /// are being stopped.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (IsStopping)
            {
                return;
            }
            if (e.IsAvailable)
            {
                string networks = string.Empty;
                try
                {
                    networks = GetConnectedNetworksDescription();
                }
                catch (Exception ex)
                {
                    // This handler runs on the event's own thread, so a failure of the network list
                    // (its COM classes exist only on Windows) is logged instead of ending the service.
                    Log.LogException(ex, ResourceStrings.NetworkListFailed());
                }
                Log.WriteInfoLog(ResourceStrings.NetworkAvailable() + (!string.IsNullOrWhiteSpace(networks) ? ResourceStrings.ConnectedNetworksHeader() + Environment.NewLine + networks : string.Empty));
                return;
            }
            Log.WriteWarningLog(ResourceStrings.NetworkUnavailable());
        }

        /// <summary>
        /// The snapshot is replaced even when no change is logged, so the next event compares
        /// against the latest state. If anything throws, the old snapshot is kept.
        /// </summary>
        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            if (IsStopping)
            {
                return;
            }
            try
            {
                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                string description;
                DescribeInterfaceChanges(networkInterfaces, out description);
                if (!string.IsNullOrWhiteSpace(description))
                {
                    Log.WriteInfoLog(description);
                    if (!string.IsNullOrWhiteSpace(GetConnectedNetworksDescription()))
                    {
                        Log.WriteInfoLog(ResourceStrings.ConnectedNetworksHeader() + Environment.NewLine + GetConnectedNetworksDescription());
                    }
                }
                KnownNetworkInterfaces.Clear();
                KnownNetworkInterfaces.AddRange(networkInterfaces);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.NetworkAddressChangeFailed());
            }
        }

        /// <summary>
        /// IsStopping is raised first so the network handlers stop working. The status broadcast
        /// runs while the socket handler is still up, and the two socket services are stopped after
        /// the listener, watchers and settings. Desktop processes are killed last. Each step has
        /// its own try, so one failure does not skip the steps after it.
        /// </summary>
        private void StopServices()
        {
            IsStopping = true;
            try
            {
                processSocketHandler?.BroadcastStatusToAll();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.DesktopShutdownFailed());
            }
            try
            {
                paymentListener?.Stop();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.PaymentListenerStopFailed());
            }
            try
            {
                StopProcessWatchers();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.ProcessWatcherStopFailed());
            }
            try
            {
                appSettings?.Stop();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.AppSettingsStopFailed());
            }
            try
            {
                ((WebSocketHostBase)webSocketService)?.Stop();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.WebSocketServiceStopFailed());
            }
            try
            {
                processSocketHandler?.Stop();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.ProcessHandlerStopFailed());
            }
            try
            {
                DesktopProcessController.KillDesktopProcesses();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, ResourceStrings.DesktopShutdownFailed());
            }
        }
    }
}
