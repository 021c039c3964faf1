using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_RemoteExecutionTaskResult
    {
        public int RemoteExecutionTaskID { get; set; }
        public string Status { get; set; }
        public string StatusMessage { get; set; }
        public T_ActivityResult[] DeviceResults { get; set; }
    }
}
