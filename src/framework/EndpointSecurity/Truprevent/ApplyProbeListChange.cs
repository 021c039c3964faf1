using System;
using dradaria.agent.framework.Communication.APC;
using dradaria.agent.framework.Communication.APC.ClientSide;

namespace EndpointSecurity.Truprevent
{
    public class ApplyProbeListChange
    {
        /// <summary>Points the probe repository client at the servers of the new probe list.</summary>
        public static void @set(ProbeRepositoryEndpoint[] endpoints)
        {
            ProbeRepositoryContractRemotingAdapter.Instance.Endpoints = endpoints;
        }
    }
}
