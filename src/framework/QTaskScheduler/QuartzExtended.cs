using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;

namespace QTaskScheduler
{
    /// <summary>
    /// The agent's Quartz scheduler for remote execution and management tasks.
    /// </summary>
    public class QuartzExtended
    {
        private static readonly QuartzExtended instance = new QuartzExtended();
        private IScheduler scheduler;

        /// <summary>
        /// A trigger more than a second late (its group paused while its task ran, or the start delay) fires once
        /// and then keeps its schedule, rather than firing again at once for each time it missed.
        /// </summary>
        private static readonly NameValueCollection Properties = new NameValueCollection
        {
            { "quartz.threadPool.threadCount", "10" }, { "quartz.jobStore.misfireThreshold", "1000" }
        };

        public static QuartzExtended Instance
        {
            get { return instance; }
        }

        /// <summary>The scheduler: created on first use (in standby until started); after a stop, only a start makes a new one.</summary>
        internal IScheduler QScheduler
        {
            get
            {
                lock (this)
                {
                    if (scheduler == null) scheduler = new StdSchedulerFactory(Properties).GetScheduler();
                    return scheduler;
                }
            }
        }

        public LegacyScheduler Scheduler
        {
            get { return new LegacyScheduler(QScheduler); }
        }

        public void StartSchedular(QJobListener listener, TimeSpan initialDelay)
        {
            lock (this)
            {
                if (scheduler != null && scheduler.IsShutdown) scheduler = null;
            }
            IScheduler s = QScheduler;
            s.ListenerManager.AddJobListener(listener);
            s.StartDelayed(initialDelay);
        }

        public void StopSchedular(bool waitForJobsToComplete)
        {
            lock (this)
            {
                if (scheduler != null) scheduler.Shutdown(waitForJobsToComplete);
            }
        }

        /// <summary>The next fire time (local) of each job of the group, by job name (the task id).</summary>
        public Dictionary<string, DateTime> GetAllJobsNextScanTime(string groupKey)
        {
            Dictionary<string, DateTime> next = new Dictionary<string, DateTime>();
            IScheduler s = QScheduler;
            foreach (JobKey job in s.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(groupKey)))
            {
                foreach (ITrigger trigger in s.GetTriggersOfJob(job))
                {
                    DateTimeOffset? fire = trigger.GetNextFireTimeUtc();
                    if (fire.HasValue && (!next.ContainsKey(job.Name) || fire.Value.LocalDateTime < next[job.Name]))
                        next[job.Name] = fire.Value.LocalDateTime;
                }
            }
            return next;
        }
    }
}
