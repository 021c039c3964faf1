using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_DiscoveryCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
