/*
 * Holds the display names of the agent and software probe services and of their two maintenance
 * services, as shared read-only strings.
 */
namespace dradaria.agent.common
{
    public static class Constants
    {
        public static readonly string AGENT_SERVICENAME = "Windows Agent Service";
        public static readonly string WSP_SERVICENAME = "Windows Software Probe Service";
        public static readonly string AGENT_MAINTENANCE_SERVICENAME = "Windows Agent Maintenance Service";
        public static readonly string WSP_MAINTENANCE_SERVICENAME = "Windows Software Probe Maintenance Service";
    }
}
