namespace Core.SystemInteraction.Network {
    using System.Collections;
    using System.Collections.Generic;
    using Agent;

    /// <summary>
    /// Wraps the network list manager's enumeration of networks, one Network per item, as
    /// NetworkConnectionCollection does for connections.
    /// </summary>
    public class NetworkCollection : IEnumerable<Network>, IEnumerable {
        private readonly IEnumerable networks;

        internal NetworkCollection(IEnumerable networks) {
            this.networks = networks;
        }

        public IEnumerator<Network> GetEnumerator() {
            foreach (INetworkAdapter network in networks)
                yield return new Network(network);
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
