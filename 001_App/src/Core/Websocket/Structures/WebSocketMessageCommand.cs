namespace Core.Websocket.Structures
{
    /// <summary>
    /// Commands a desktop process sends on the inter-process socket; the command text is the
    /// member's name.
    /// </summary>
    internal enum WebSocketMessageCommand
    {
        CloseSocket
    }
}
