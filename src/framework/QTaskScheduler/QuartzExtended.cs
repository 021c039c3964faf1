using System;
using System.Collections.Generic;
using Quartz;

namespace QTaskScheduler
{
    /// <summary>
    /// The agent's Quartz scheduler for remote execution and management tasks.
    /// </summary>
    public class QuartzExtended
    {
        private static readonly QuartzExtended instance = new QuartzExtended();

        public static QuartzExtended Instance
        {
            get { return instance; }
        }

        public LegacyScheduler Scheduler
        {
            get { throw new NotImplementedException("Scheduling and self-healing (issue 4)"); }
        }

        public void StartSchedular(QJobListener listener, TimeSpan initialDelay)
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }

        public void StopSchedular(bool waitForJobsToComplete)
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }

        public Dictionary<string, DateTime> GetAllJobsNextScanTime(string groupKey)
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }
    }
}
