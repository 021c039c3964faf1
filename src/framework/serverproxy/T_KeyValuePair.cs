using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_KeyValuePair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
