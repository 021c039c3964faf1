using System;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Where the central server is: kept in out/config/ServerConfig.xml.
    /// </summary>
    [Serializable]
    public class ServerConfig
    {
        private static ServerConfig instance;
        private static readonly object instanceLock = new object();

        /// <summary>Loaded from out/config on first use; defaults where no file exists.</summary>
        public static ServerConfig Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null) instance = ConfigFile.Load<ServerConfig>();
                    return instance;
                }
            }
        }

        public void Save()
        {
            ConfigFile.Save(this);
        }

        public string ServerIP { get; set; }
        public string Protocol { get; set; } = "https";
        public int Port { get; set; } = 443;
        /// <summary>Comma-separated addresses of the backup servers (same protocol and port).</summary>
        public string BackupServerIP { get; set; }
        public string Proxy { get; set; }
    }
}
