// Part of stubs/System.Management, which stands in for WMI: the value of a property that this
// machine has no source for (the object's path or query is not one WMI names here, as the
// service's hidden placeholders are not) is derived from the machine id and the names asked, so it
// is the same from run to run on this machine and differs between machines and names.
namespace System.Management
{
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    internal static class MachineValues
    {
        private static readonly Lazy<string> MachineId = new Lazy<string>(ReadMachineId);

        public static string Derive(string objectName, string propertyName)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(MachineId.Value + "\n" + objectName + "\n" + propertyName));
                return BitConverter.ToString(hash, 0, 10).Replace("-", string.Empty);
            }
        }

        private static string ReadMachineId()
        {
            foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(file))
                {
                    return File.ReadAllText(file).Trim();
                }
            }
            return Environment.MachineName;
        }
    }
}
