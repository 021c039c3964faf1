using System;
using dradaria.agent.framework.serverproxy;

namespace EndpointSecurity
{
    public class EndPointSecurityConfiguration
    {
        public static void create(T_Config[] configData)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }

        public static void ReApplyConfigurationAgentMonitor()
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }
    }
}
