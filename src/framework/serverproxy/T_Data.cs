using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    [System.Xml.Serialization.XmlInclude(typeof(T_DataWithState))]
    public class T_Data
    {
        public int? TaskID { get; set; }
        public string ErrorMessage { get; set; }
    }
}
