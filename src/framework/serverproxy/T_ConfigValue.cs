using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_ConfigValue
    {
        public string pKey { get; set; }
        public string pValue { get; set; }
    }
}
