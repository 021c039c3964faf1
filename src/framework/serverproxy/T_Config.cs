using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_Config
    {
        public string key1;
        public string key2;
        public string itemtype;
        public string valuetype;
        public string agenttype;
        public string[] values;
        public T_Config[] complexValues;
    }
}
