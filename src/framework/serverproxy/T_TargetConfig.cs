using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_TargetConfig
    {
        public T_ConfigValue[] Parameter { get; set; }
    }
}
