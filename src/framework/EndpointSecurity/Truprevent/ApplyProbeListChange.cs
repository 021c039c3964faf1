using System;
using dradaria.agent.framework.Communication.APC;

namespace EndpointSecurity.Truprevent
{
    public class ApplyProbeListChange
    {
        public static void @set(ProbeRepositoryEndpoint[] endpoints)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }
    }
}
