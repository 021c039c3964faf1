/*
 * Endpoint security installation status, held in AV1Config.EndpointSecurityInstallationStatus;
 * NotInstalled is the default.
 */
namespace EndpointSecurity
{
    public enum EndpointSecurityInstallationStatus
    {
        NotInstalled,
        InstallationInProgress,
        Installed,
        UnmanagedAgentStructure
    }
}
