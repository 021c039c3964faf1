using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_InterfaceJob
    {
        public int? InterfaceJobID { get; set; }
        public int? CustomerID { get; set; }
        public int? ApplianceID { get; set; }
        public string Community { get; set; }
        public int? DeviceID { get; set; }
        public string DeviceURI { get; set; }
        public string JobState { get; set; }
        public string JobExpiry { get; set; }
        public bool? NotifyOnFailure { get; set; }
        public bool? NotifyOnSuccess { get; set; }
        public int? SNMPPort { get; set; }
        public string SNMPVersion { get; set; }
        public int? UserNotificationPreferenceID { get; set; }
    }
}
