using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_ApplianceRegistration
    {
        public bool SilentInstall { get; set; }
        public string ApplianceType { get; set; }
        public int CustomerID { get; set; }
        public int ApplianceID { get; set; }
        public string IPAddress { get; set; }
        public T_KeyValuePair[] LocalAsset { get; set; }
        public T_NetworkAssetDiscovery[] NetworkAssetDiscovery { get; set; }
        public string OSID { get; set; }
        public string Version { get; set; }
        public string AMTCredentials { get; set; }
        public string ProxyString { get; set; }
        public bool AutoImport { get; set; }
    }
}
