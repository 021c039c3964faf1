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
    public class AV1Config : SavedConfig<AV1Config>
    {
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
