using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_SelfHealStatus
    {
        public string Message { get; set; }
        public string SelfHealStatus { get; set; }
        public int NumberOfRetries { get; set; }
        public string SelfHealType { get; set; }
        public string SelfHealTypeDetail { get; set; }
    }
}
