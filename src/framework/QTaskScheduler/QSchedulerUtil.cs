using System;
using dradaria.agent.framework;

namespace QTaskScheduler
{
    public static class QSchedulerUtil
    {
        public static bool AddTask2QSchedule(DTORequest request, string groupKey)
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }

        public static void RemoveTaskFromQSchedule(DTORequest request, string groupKey)
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }
    }
}
