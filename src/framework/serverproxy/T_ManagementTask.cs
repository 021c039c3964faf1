using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    [System.Xml.Serialization.XmlInclude(typeof(T_AV1QuarantineManagementTask))]
    public class T_ManagementTask
    {
        public string TaskType { get; set; }
        public T_ConfigValue[] Properties { get; set; }
        public int? TaskID { get; set; }
    }
}
