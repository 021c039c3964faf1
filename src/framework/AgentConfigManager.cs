/*
 * Takes server settings as key and value strings. NotifyConfigValue forwards one pair to Endpoint
 * Security. UpdateApplianceConfig matches each key to a writable public property of
 * ApplianceConfig, or failing that of DiscoveryConfig, converts the string to the property's type
 * and then saves both configurations.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Applies configuration values received from the server.
    /// </summary>
    public static class AgentConfigManager
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(AgentConfigManager)));

        /// <summary>Propagates a changed configuration value to Endpoint Security.</summary>
        public static void NotifyConfigValue(string key, string value)
        {
            if (Logger.IsInfoEnabled) Logger.InfoFormat("Config value {0} changed to {1}", key, value);
            EndpointSecurity.EndpointSecurityMaintenance.Instance.SetConfigValue(key, value);
        }

        /// <summary>Sets each ApplianceConfig or DiscoveryConfig setting named by a value's key (case-insensitive) and saves both.</summary>
        public static void UpdateApplianceConfig(T_ConfigValue[] configValues)
        {
            foreach (T_ConfigValue value in configValues)
            {
                // The target is reset on each pass because the DiscoveryConfig lookup below
                // reassigns it; ApplianceConfig wins when both have a setting of that name.
                object config = ApplianceConfig.Instance;
                PropertyInfo property = Setting(config, value.pKey);
                if (property == null) property = Setting(config = DiscoveryConfig.Instance, value.pKey);
                if (property == null)
                {
                    if (Logger.IsDebugEnabled) Logger.Debug("No appliance setting named " + value.pKey);
                    continue;
                }
                try
                {
                    // Conversion uses the invariant culture, e.g. "600" becomes the int 600 and
                    // "true" the bool true; a value that fails to convert is logged and the old
                    // value is kept.
                    property.SetValue(config, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value.pValue));
                }
                catch (Exception e)
                {
                    Logger.Error("Invalid value " + value.pValue + " for appliance setting " + value.pKey, e);
                }
            }
            // Both files are saved even when no key matched or the array is empty.
            ApplianceConfig.Instance.Save();
            DiscoveryConfig.Instance.Save();
        }

        private static PropertyInfo Setting(object config, string name)
        {
            // A null name is turned into an empty one, which matches no property; read-only
            // properties count as missing.
            PropertyInfo property = config.GetType().GetProperty(name ?? "", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return property != null && property.CanWrite ? property : null;
        }
    }
}
