using Fleck;

namespace Core.Websocket.Structures
{
    /// <summary>
    /// Message structure received from the Websocket Server
    /// </summary>
    public class WebSocketMessage
    {
        /// <summary>
        /// Command to process
        /// Should state what should be done on the service
        /// </summary>
        public string Command { get; set; }

        /// <summary>
        /// Data to be used in any Websocket Function
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// Custom Websocket Connection provided by the Fleck Library
        /// </summary>
        public IWebSocketConnection Connection { get; set; }
    }
}
