using System;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Discovery settings and flags: kept in out/config/DiscoveryConfig.xml.
    /// </summary>
    [Serializable]
    public class DiscoveryConfig : SavedConfig<DiscoveryConfig>
    {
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
