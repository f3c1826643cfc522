using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LensControlService.DeviceSettingsPolicies.DataModel
{
    /// <summary>
    /// This class helps to read the device policy objects by using reflection to read the resspective properties and their corresponding SettingNameAttribute.
    /// This helper provides a dictionary mapping the setting names to their corresponding values in the provided policy object. 
    /// This is essential for handling compatibility between platform versions that use different setting names for the same logical setting.
    /// </summary>
    public class PolicySettingsHelper
    {
        public object policy;
        /// <summary>
        /// The map is kept across calls, so later calls add to it and overwrite matching keys.
        /// </summary>
        readonly Dictionary<string, string> mapPolicyProperties = new();
        public PolicySettingsHelper(object incomingPolicy)
        {
            policy = incomingPolicy;
        }
        /// <summary>
        /// Gets the mapping of setting names (using SettingNameAttribute) to their corresponding policy property values.
        /// This allows for compatibility between different platform versions that may use different setting names for the same logical setting.
        /// </summary>
        public Dictionary<string, string> GetPropertiesMap()
        {
            var properties = policy?.GetType().GetProperties();
            if (properties == null)
            {
                return mapPolicyProperties; // return empty if policy is null
            }
            foreach (var prop in properties)
            {
                // Only properties whose value is a non-null string are mapped, so non-string and
                // null properties never appear in the result.
                var value = prop.GetValue(policy) as string;
                if (value != null)
                {
                    var settingNameAttribute = prop.GetCustomAttributes(typeof(SettingNameAttribute), true).OfType<SettingNameAttribute>().FirstOrDefault();
                    // An attribute name starting with '_' falls through to the property name, just
                    // as if there were no attribute.
                    if (settingNameAttribute != null && !settingNameAttribute.Name.StartsWith('_')) // A name starting with '_' tells us to ignore that SettingNameAttribute
                    {
                        // If two properties resolve to the same setting name, the one read later
                        // overwrites the earlier value.
                        mapPolicyProperties[settingNameAttribute.Name] = value;
                    }
                    else
                    {
                        mapPolicyProperties[prop.Name] = value; // If no SettingNameAttribute is found, use the property name as the setting name
                    }
                }
            }
            return mapPolicyProperties;
        }
    }
}
