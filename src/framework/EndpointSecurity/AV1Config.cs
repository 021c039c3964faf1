using System;

namespace EndpointSecurity
{
    public class AV1Config
    {
        private static readonly AV1Config instance = new AV1Config();

        public static AV1Config Instance
        {
            get { return instance; }
        }

        public EndpointSecurityInstallationStatus EndpointSecurityInstallationStatus { get; set; }
        public InstallationStates InstallationState { get; set; }
        public int AVEventsServiceTaskID { get; set; }
        public int ExchangeEventsServiceTaskID { get; set; }
    }
}
