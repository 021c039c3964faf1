using System;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's, the proxy's and the AMT credentials: kept in out/config/CredentialsConfig.xml.
    /// </summary>
    [Serializable]
    public class CredentialsConfig : SavedConfig<CredentialsConfig>
    {
        public string AgentUserName { get; set; }
        public string AgentPassword { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        public string AMTUserName { get; set; }
        public string AMTPassword { get; set; }
    }
}
