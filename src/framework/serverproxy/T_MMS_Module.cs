using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_MMS_Module
    {
        public string Filename { get; set; }
        public int? ServiceID { get; set; }
        public string Version { get; set; }
        public string DownloadPath { get; set; }
        public string ClassName { get; set; }
        public string SchedulerType { get; set; }
    }
}
