// Stands in for System.Management's EventArrivedEventHandler (stubs/System.Management replaces WMI).
namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);
}
