using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_ScanDetail
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int? State { get; set; }
    }
}
