using System;

namespace dradaria.agent.framework.Selfhealing
{
    /// <summary>
    /// Applies a task's thresholds to its scan details: each detail's state and the task's current state.
    /// </summary>
    public class ThresholdEngine
    {
        public void ProcessCooked(DTORequest request, DTOResponse response)
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }
    }
}
