using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_TasksStateStatusPriority
    {
        public int? State { get; set; }
        public int? Status { get; set; }
        public int? Priority { get; set; }
    }
}
