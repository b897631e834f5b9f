// ReSharper disable InconsistentNaming

namespace Agent
{
    // ReSharper disable UnusedType.Global
    internal static class ConnectionStateNames
    {
        /// <summary>
        /// These values are lower camel case. ConnectedNotReady is its own value, so an exact match
        /// on the connected state does not include it.
        /// </summary>
        public const string ConnectedState = "connected";
        public const string ConnectedNotReadyState = "connectedNotReady";
        public const string DisconnectedState = "disconnected";
        public const string TimeoutState = "timeout";
        public const string UnknownState = "unknown";
    }
}
