using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;

namespace EndpointSecurity
{
    /// <summary>
    /// The endpoint security state and settings in force, kept in out/config/AV1Config.xml.
    /// </summary>
    [Serializable]
    public class AV1Config
    {
        private static AV1Config instance;
        private static readonly object instanceLock = new object();

        public static AV1Config Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null) instance = ConfigFile.Load<AV1Config>();
                    return instance;
                }
            }
        }

        public void Save()
        {
            ConfigFile.Save(this);
        }

        public EndpointSecurityInstallationStatus EndpointSecurityInstallationStatus { get; set; }
        public InstallationStates InstallationState { get; set; }
        public int AVEventsServiceTaskID { get; set; }
        public int ExchangeEventsServiceTaskID { get; set; }
        /// <summary>The server's settings as last applied, with the values set since.</summary>
        public List<T_ConfigValue> Settings { get; set; } = new List<T_ConfigValue>();
        /// <summary>When the installation information last changed (local time).</summary>
        public DateTime InstallationInfoTime { get; set; }
    }
}
