using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    [System.Xml.Serialization.XmlInclude(typeof(T_RemoteExecutionTask2))]
    public class T_RemoteExecutionTask
    {
        public int? RemoteExecutionTaskID { get; set; }
    }
}
