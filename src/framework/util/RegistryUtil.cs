using System;

namespace dradaria.agent.framework.util
{
    public static class RegistryUtil
    {
        public static void AddServiceToSafeBootWithNetwork(string serviceName)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }

        public static void RemoveServiceFromSafeBootWithNetwork(string serviceName)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }
    }
}
