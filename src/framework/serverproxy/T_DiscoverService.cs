using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_DiscoverService
    {
        public string ServiceName { get; set; }
        public int? Port { get; set; }
    }
}
