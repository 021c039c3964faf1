using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_Appliance
    {
        public int? ApplianceID { get; set; }
        public string Name { get; set; }
    }
}
