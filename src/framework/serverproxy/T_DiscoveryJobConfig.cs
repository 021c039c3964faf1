using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_DiscoveryJobConfig
    {
        public int? DiscoveryJobID { get; set; }
        public int? DiscoveryID { get; set; }
        public T_ConfigValue[] Configs { get; set; }
    }
}
