using System;

namespace dradaria.agent.framework.Selfhealing
{
    /// <summary>
    /// Runs a task's self-healing: restarts the selected service or runs the selected script.
    /// </summary>
    public class Remediate
    {
        public void LaunchHealing(DTORequest request, DTOResponse response)
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }
    }
}
