/*
 * Installation progress, held in AV1Config.InstallationState; None is the default value.
 */
namespace EndpointSecurity
{
    public enum InstallationStates
    {
        None,
        Installing,
        Installed,
        FailedToInstallUnknownError
    }
}
