using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_NetworkAssetDiscovery
    {
        public string IPRange { get; set; }
    }
}
