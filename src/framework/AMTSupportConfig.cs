/*
 * Lazily loads the AMT settings under a lock. When the loaded AgentID is null or empty, it makes a
 * new GUID and saves it at once, so every later load and run reuses the same id.
 */
using System;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Intel AMT support settings: the agent's watchdog id, made once and kept in out/config/AMTSupportConfig.xml.
    /// </summary>
    [Serializable]
    public class AMTSupportConfig
    {
        private static AMTSupportConfig instance;
        private static readonly object instanceLock = new object();

        public static AMTSupportConfig Instance
        {
            get
            {
                // The lock makes concurrent first callers share one load and one id.
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = ConfigFile.Load<AMTSupportConfig>();
                        if (string.IsNullOrEmpty(instance.AgentID))
                        {
                            instance.AgentID = Guid.NewGuid().ToString();
                            ConfigFile.Save(instance);
                        }
                    }
                    return instance;
                }
            }
        }

        public string AgentID { get; set; }
    }
}
