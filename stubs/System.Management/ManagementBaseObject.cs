// Stand-in for System.Management.ManagementBaseObject (WMI): a bag of named property values.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => GetPropertyValue(propertyName);

        public object GetPropertyValue(string propertyName)
        {
            if (!_properties.TryGetValue(propertyName, out var value))
            {
                // A missing property throws ArgumentException in this stub, unlike
                // System.Management, which throws ManagementException with status NotFound.
                throw new ArgumentException("Not found: " + propertyName, nameof(propertyName));
            }
            return value;
        }
    }
}
