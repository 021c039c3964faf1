using System;

namespace EndpointSecurity
{
    public class EndpointSecurityMaintenance
    {
        private static readonly EndpointSecurityMaintenance instance = new EndpointSecurityMaintenance();

        public static EndpointSecurityMaintenance Instance
        {
            get { return instance; }
        }

        public bool NewReportAvailable { get; set; }

        public void RunUpdateCatalog()
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }

        public void SetConfigValue(string key, string value)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }

        public bool IsNewInstallationInfoAvaialable(DateTime lastScanLocalTime)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }
    }
}
