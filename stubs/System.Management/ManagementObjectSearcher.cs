// Stands in for System.Management's ManagementObjectSearcher (stubs/System.Management replaces
// WMI): a query finds this machine's one object of its class, named by the query.
namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection { new ManagementObject(queryString) };
        }
    }
}
