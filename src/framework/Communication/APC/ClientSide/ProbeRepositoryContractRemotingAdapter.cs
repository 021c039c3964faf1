using System;

namespace dradaria.agent.framework.Communication.APC.ClientSide
{
    public class ProbeRepositoryContractRemotingAdapter
    {
        private static readonly ProbeRepositoryContractRemotingAdapter instance = new ProbeRepositoryContractRemotingAdapter();

        public static ProbeRepositoryContractRemotingAdapter Instance
        {
            get { return instance; }
        }

        public string GetServerMessage()
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }
    }
}
