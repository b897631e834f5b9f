// Stands in for Fleck's connection info (stubs/Fleck replaces the Fleck websocket server library):
// what the client's handshake request and its socket tell about it.
namespace Fleck
{
    using System;
    using System.Collections.Generic;

    public class WebSocketConnectionInfo
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string ClientIpAddress { get; internal set; }
        public int ClientPort { get; internal set; }
        public string Path { get; internal set; }
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
