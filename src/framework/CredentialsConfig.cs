using System;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's, the proxy's and the AMT credentials: kept in out/config/CredentialsConfig.xml.
    /// </summary>
    [Serializable]
    public class CredentialsConfig
    {
        private static CredentialsConfig instance;
        private static readonly object instanceLock = new object();

        /// <summary>Loaded from out/config on first use; defaults where no file exists.</summary>
        public static CredentialsConfig Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null) instance = ConfigFile.Load<CredentialsConfig>();
                    return instance;
                }
            }
        }

        public void Save()
        {
            ConfigFile.Save(this);
        }

        public string AgentUserName { get; set; }
        public string AgentPassword { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        public string AMTUserName { get; set; }
        public string AMTPassword { get; set; }
    }
}
