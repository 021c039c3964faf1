using System;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Discovery settings and flags: kept in out/config/DiscoveryConfig.xml.
    /// </summary>
    [Serializable]
    public class DiscoveryConfig
    {
        private static DiscoveryConfig instance;
        private static readonly object instanceLock = new object();

        /// <summary>Loaded from out/config on first use; defaults where no file exists.</summary>
        public static DiscoveryConfig Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null) instance = ConfigFile.Load<DiscoveryConfig>();
                    return instance;
                }
            }
        }

        public void Save()
        {
            ConfigFile.Save(this);
        }

        public string AsigraDLL { get; set; }
        public bool DiscoFoundNewPatchInfo { get; set; }
        public int AssetDiscoApplianceID { get; set; }
        public int InterfaceDiscoApplianceID { get; set; }
        public bool DumpResultToFile { get; set; }

        /// <summary>The patch scan has been started: the new patch information flag is cleared.</summary>
        public void TurnoffPatchSynFlags()
        {
            DiscoFoundNewPatchInfo = false;
            Save();
        }
    }
}
