using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_RemoteExecutionTaskFile
    {
        public string FileName { get; set; }
        public string FileType { get; set; }
        public long? FileLength { get; set; }
        public string FileDigest { get; set; }
    }
}
