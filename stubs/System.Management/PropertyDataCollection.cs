// Stands in for System.Management's PropertyDataCollection (stubs/System.Management replaces WMI).
namespace System.Management
{
    using System.Collections.Generic;

    public class PropertyDataCollection : List<PropertyData>
    {
    }
}
