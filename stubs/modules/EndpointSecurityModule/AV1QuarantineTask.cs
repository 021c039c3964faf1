// Stand-in for the endpoint security quarantine task: no antivirus engine runs on this machine, so the quarantine is reported failed.
using dradaria.agent.framework;

namespace dradaria.agent.module.endpointsecurity
{
    public class AV1QuarantineTask : NBaseModule
    {
        public override DTOResponse Execute(DTORequest request)
        {
            return ModuleResult.Remote(request, "localhost", "1", "No antivirus engine is installed on this machine");
        }
    }
}
