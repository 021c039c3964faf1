using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_Parameter
    {
        public int? TaskID { get; set; }
        public string PKey { get; set; }
        public string PValue { get; set; }
    }
}
