// Stand-in: the antivirus engine's interface, as the agent calls it.
using System;

namespace PandaInterface
{
    public class Panda
    {
        public static void StopOnDemandScan(string scanID)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }
    }
}
