using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_AV1QuarantineManagementTask : T_ManagementTask
    {
        public string[] QuarantinedItems { get; set; }
    }
}
