// Stands in for System.Management's WqlEventQuery (stubs/System.Management replaces WMI).
namespace System.Management
{
    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
            QueryString = queryOrEventClassName;
        }

        public string QueryString { get; }
    }
}
