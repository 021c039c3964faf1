using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_RemoteExecutionTask2 : T_RemoteExecutionTask
    {
        public string RemoteExecutionItemName { get; set; }
        public string DeviceURIs { get; set; }
        public int? RemoteExecutionItemID { get; set; }
        public T_TargetConfig[] ExecuteTargets { get; set; }
        public T_ConfigValue[] Properties { get; set; }
        public T_RemoteExecutionTaskFile[] Files { get; set; }
        public T_KeyValuePair[] Schedules { get; set; }
    }
}
