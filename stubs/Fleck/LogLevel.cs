// Stands in for Fleck's LogLevel (stubs/Fleck replaces the Fleck websocket server library).
namespace Fleck
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }
}
