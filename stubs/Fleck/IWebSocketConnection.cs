// Stands in for Fleck's IWebSocketConnection (stubs/Fleck replaces the Fleck websocket server library).
namespace Fleck
{
    using System;
    using System.Threading.Tasks;

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<byte[]> OnBinary { get; set; }
        Action<byte[]> OnPing { get; set; }
        Action<byte[]> OnPong { get; set; }
        Action<Exception> OnError { get; set; }
        WebSocketConnectionInfo ConnectionInfo { get; }
        bool IsAvailable { get; }
        Task Send(string message);
        void Close();
    }
}
