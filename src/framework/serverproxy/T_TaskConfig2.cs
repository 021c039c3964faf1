using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_TaskConfig2
    {
        public int? TaskID { get; set; }
        public int? ServiceID { get; set; }
        public string TargetURI { get; set; }
        public T_ConfigValue[] Parameter { get; set; }
        public int? LastState { get; set; }
        public T_ThresholdConfiguration[] Threshold { get; set; }
        public T_KeyValuePair[] SelfHealing { get; set; }
    }
}
