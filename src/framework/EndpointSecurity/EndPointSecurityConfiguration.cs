/*
 * Stores the T_Config array the server sends and turns it into AV1Config.Settings. create writes
 * the array through Utility.KeepConfigData, ReApplyConfigurationAgentMonitor reads it back through
 * Utility.ReadConfigData, and both then go through Apply.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace EndpointSecurity
{
    /// <summary>
    /// Keeps the endpoint security configuration the server sends (out/config/EndpointSecurity.xml)
    /// and applies its settings to AV1Config.
    /// </summary>
    public class EndPointSecurityConfiguration
    {
        private const string ConfigFileName = "EndpointSecurity.xml";
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(EndPointSecurityConfiguration)));

        public static void create(T_Config[] configData)
        {
            Utility.KeepConfigData(ConfigFileName, configData);
            Apply(configData);
        }

        /// <summary>Applies the kept configuration again, undoing the values set since.</summary>
        public static void ReApplyConfigurationAgentMonitor()
        {
            Apply(Utility.ReadConfigData(ConfigFileName));
        }

        private static void Apply(T_Config[] configData)
        {
            AV1Config config = AV1Config.Instance;
            lock (config)
            {
                // Settings are replaced as a whole under the AV1Config lock, which
                // EndpointSecurityMaintenance.SetConfigValue also takes, so values set there are
                // dropped here.
                config.Settings.Clear();
                AddSettings(config.Settings, configData);
                config.InstallationInfoTime = DateTime.Now;
                config.Save();
            }
            if (Logger.IsInfoEnabled) Logger.InfoFormat("Endpoint security configuration applied ({0} settings)", config.Settings.Count);
        }

        private static void AddSettings(List<T_ConfigValue> settings, T_Config[] configData)
        {
            // configData must not be null, since foreach would throw; items are flattened
            // depth-first, each parent before its complexValues.
            foreach (T_Config item in configData)
            {
                if (item.key1 != null && item.values != null)
                {
                    // Values are joined with commas, so key1 "Mode" with values {"a","b"} adds
                    // pKey "Mode", pValue "a,b"; an empty values array gives an empty pValue, and
                    // duplicate keys are all kept.
                    settings.Add(new T_ConfigValue { pKey = item.key1, pValue = string.Join(",", item.values) });
                }
                if (item.complexValues != null) AddSettings(settings, item.complexValues);
            }
        }
    }
}
