using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_DataWithState : T_Data
    {
        public int? State { get; set; }
        public T_ScanDetail[] ScanDetails { get; set; }
        public T_SelfHealStatus SelfHealing { get; set; }
    }
}
