// Stands in for System.Management's ManagementObject (stubs/System.Management replaces WMI): the
// object at a WMI path, whose properties are this machine's derived values.
namespace System.Management
{
    using System.Collections.Generic;

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject(string path)
            : base(path, new Dictionary<string, object>())
        {
        }
    }
}
