using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_ThresholdConfiguration
    {
        public int? MonitoringTypeOn { get; set; }
        public int? ProcessForState { get; set; }
        public string ScanDetailName { get; set; }
        public T_ThresholdBasicConfiguration[] Thresholds { get; set; }
    }
}
