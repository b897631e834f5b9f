// Stands in for System.Management's ManagementObjectCollection (stubs/System.Management replaces WMI).
namespace System.Management
{
    using System.Collections.Generic;

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }
}
