namespace Core.SystemInteraction.Network {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Agent;
    using App.Data;

    /// <summary>
    /// Wraps an INetworkConnectivity so callers see plain properties; every property reads through to the wrapped
    /// object on each access, so values are live rather than captured at construction.
    /// </summary>
    public class NetworkConnection {
        private readonly INetworkConnectivity networkConnection;

        internal NetworkConnection(INetworkConnectivity networkConnection) {
            this.networkConnection = networkConnection;
        }

        public Guid AdapterId => networkConnection.GetAdapterId();

        public Guid ConnectionId => networkConnection.GetConnectionId();

        public ConnectivityStates Connectivity => networkConnection.GetConnectivity();

        public DomainType DomainType => networkConnection.GetDomainType();

        public bool IsConnectedToInternet => networkConnection.IsConnectedToInternet;

        public bool IsConnected => networkConnection.IsConnected;
    }

    /// <summary>
    /// Wraps one network of the list; like NetworkConnection, it reads through to the wrapped
    /// object on each access.
    /// </summary>
    public class Network {
        private readonly INetworkAdapter network;

        internal Network(INetworkAdapter network) {
            this.network = network;
        }

        public string Name => network.GetName();

        public NetworkConnectionCollection Connections => new NetworkConnectionCollection(network.GetNetworkConnections());
    }

    public class NetworkConnectionCollection : IEnumerable<NetworkConnection>, IEnumerable {
        private readonly IEnumerable networkConnections;

        internal NetworkConnectionCollection(IEnumerable networkConnections) {
            this.networkConnections = networkConnections;
        }

        /// <summary>
        /// Creates a fresh wrapper for each item on every enumeration, so two passes never yield
        /// the same NetworkConnection instances.
        /// </summary>
        public IEnumerator<NetworkConnection> GetEnumerator() {
            // The source is untyped, so an element that is not an INetworkConnectivity throws InvalidCastException
            // here, mid-enumeration.
            foreach (INetworkConnectivity connection in networkConnections)
                yield return new NetworkConnection(connection);
        }

        /// <summary>
        /// Duplicates the generic enumerator; keep both loops in step if the wrapping changes.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() {
            foreach (INetworkConnectivity connection in networkConnections)
                yield return new NetworkConnection(connection);
        }
    }

    public static class NetworkListManager {
        /// <summary>
        /// One shared ar instance serves every caller for the life of the process.
        /// </summary>
        private static readonly ar networkListManager = new ar();

        public static NetworkCollection GetNetworks(NetworkConnectivityLevels level) {
            return new NetworkCollection(networkListManager.GetNetworks(level));
        }
    }
}
