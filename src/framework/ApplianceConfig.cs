using System;
using System.Reflection;
using dradaria.agent.framework.Communication.APC;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The appliance's own settings, kept in out/config/ApplianceConfig.xml.
    /// </summary>
    [Serializable]
    public class ApplianceConfig : SavedConfig<ApplianceConfig>
    {
        public enum AgentDeployType
        {
            Agent,
            Probe,
            Local_Windows,
            Network_Windows,
            Workgroup_Windows
        }



        public int ApplianceID { get; set; } = -1;
        public int CustomerID { get; set; }
        public AgentDeployType DeployType { get; set; } = AgentDeployType.Agent;
        public bool RunServiceOnSafeBootWithNetwork { get; set; }
        public string SetupFileToDelete { get; set; }
        public bool CheckerLogSent { get; set; }
        public string DiscoveryJobs { get; set; }
        public bool CompletedRegistration { get; set; }
        public string TempLocation { get; set; }
        public bool Is64Bit { get; set; }
        public long GenericFilesTimestamp { get; set; }
        public int MaxThreads { get; set; } = 10;
        public ProbeRepositoryEndpointList ProbeRepositoryEndpoints { get; set; }
        public bool IsManaged { get; set; } = true;
        /// <summary>Milliseconds between two runs of the controller's work timer.</summary>
        public int WorkScheduler { get; set; } = 10000;
        /// <summary>Seconds between two CheckConfig polls of the controller.</summary>
        public int CheckConfigInterval { get; set; } = 300;
        /// <summary>TCP port of the Agent Monitor's remoting channel.</summary>
        public int AgentMonitorPort { get; set; } = 8085;
        public bool WUAConfigUpdated { get; set; }
        public int RemoteTaskHandlerStartDelayMinutes { get; set; }
        /// <summary>Minutes between two simple asset scans of the logged-in user.</summary>
        public int CurrentLoggedInUserScanInterval { get; set; } = 60;
        public string LogUploadUri { get; set; }

        public string ApplianceVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }
    }
}
