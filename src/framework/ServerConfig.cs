using System;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Where the central server is: kept in out/config/ServerConfig.xml.
    /// </summary>
    [Serializable]
    public class ServerConfig : SavedConfig<ServerConfig>
    {
        public string ServerIP { get; set; }
        public string Protocol { get; set; } = "https";
        public int Port { get; set; } = 443;
        /// <summary>Comma-separated addresses of the backup servers (same protocol and port).</summary>
        public string BackupServerIP { get; set; }
        public string Proxy { get; set; }
    }
}
