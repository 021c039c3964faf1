// Stand-in for the WSUS server clean-up task: no WSUS server runs on this machine, so the clean-up is reported failed.
using dradaria.agent.framework;

namespace dradaria.agent.module.wsus
{
    public class WSUSCleanupTask : NBaseModule
    {
        public override DTOResponse Execute(DTORequest request)
        {
            return ModuleResult.Remote(request, "localhost", "1", "No WSUS server is installed on this machine");
        }
    }
}
