// Stands in for System.Management's ManagementBaseObject (stubs/System.Management replaces WMI):
// an object with a fixed set of properties (an event and the process it tells of), or, when it has
// a path or query of its own, one whose properties are the machine's derived values.
namespace System.Management
{
    using System.Collections.Generic;

    public class ManagementBaseObject
    {
        private readonly string objectName;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string objectName, IDictionary<string, object> values)
        {
            this.objectName = objectName;
            foreach (var pair in values)
            {
                this.values[pair.Key] = pair.Value;
            }
        }

        public object this[string propertyName] => GetPropertyValue(propertyName);

        public PropertyDataCollection Properties
        {
            get
            {
                var properties = new PropertyDataCollection();
                foreach (var pair in values)
                {
                    properties.Add(new PropertyData(pair.Key, pair.Value));
                }
                return properties;
            }
        }

        public object GetPropertyValue(string propertyName)
        {
            lock (values)
            {
                if (!values.TryGetValue(propertyName, out var value))
                {
                    if (objectName == null)
                    {
                        throw new KeyNotFoundException("Not found: " + propertyName);
                    }
                    value = values[propertyName] = MachineValues.Derive(objectName, propertyName);
                }
                return value;
            }
        }
    }
}
