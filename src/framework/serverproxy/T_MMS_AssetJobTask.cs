using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_MMS_AssetJobTask
    {
        public int? AssetJobID { get; set; }
        public string JobName { get; set; }
        public string IPRange { get; set; }
        public string Netmask { get; set; }
        public string ScanTime { get; set; }
        public bool? Recurring { get; set; }
        public T_KeyValuePair[] Properties { get; set; }
        public T_MIBOID[] MIBOIDs { get; set; }
        public T_DiscoverService[] Ports { get; set; }
        public T_DiscoveryCredentials[] Credentials { get; set; }
    }
}
