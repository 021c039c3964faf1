using System;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;

namespace EndpointSecurity
{
    /// <summary>
    /// Endpoint security upkeep: settings changed outside the configuration, the installation catalog
    /// and the flags that make the endpoint security tasks scan now.
    /// </summary>
    public class EndpointSecurityMaintenance
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(EndpointSecurityMaintenance)));
        private static readonly EndpointSecurityMaintenance instance = new EndpointSecurityMaintenance();

        public static EndpointSecurityMaintenance Instance
        {
            get { return instance; }
        }

        /// <summary>True when the engine has a new report: the events services then scan now.</summary>
        public bool NewReportAvailable { get; set; }

        /// <summary>Rebuilds the installation catalog: the status services report it at their next turn.</summary>
        public void RunUpdateCatalog()
        {
            AV1Config config = AV1Config.Instance;
            config.InstallationInfoTime = DateTime.Now;
            config.Save();
            if (Logger.IsInfoEnabled) Logger.Info("Installation catalog updated");
        }

        /// <summary>Sets a setting in force (a null value removes it) until the configuration is applied again.</summary>
        public void SetConfigValue(string key, string value)
        {
            AV1Config config = AV1Config.Instance;
            lock (config)
            {
                config.Settings.RemoveAll(s => s.pKey == key);
                if (value != null) config.Settings.Add(new T_ConfigValue { pKey = key, pValue = value });
                config.Save();
            }
            if (Logger.IsInfoEnabled) Logger.InfoFormat("Endpoint security setting {0} set", key);
        }

        public bool IsNewInstallationInfoAvaialable(DateTime lastScanLocalTime)
        {
            return AV1Config.Instance.InstallationInfoTime > lastScanLocalTime;
        }
    }
}
