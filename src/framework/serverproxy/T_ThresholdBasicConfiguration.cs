using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_ThresholdBasicConfiguration
    {
        public string ValueHigh { get; set; }
        public string ValueLow { get; set; }
        public int? State { get; set; }
    }
}
