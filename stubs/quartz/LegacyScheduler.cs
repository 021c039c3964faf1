// Stand-in: the trigger-group calls of Quartz.NET 1.x's IScheduler, handed on to Quartz 2.3.1's IScheduler.
using Quartz.Impl.Matchers;

namespace Quartz
{
    public class LegacyScheduler
    {
        private readonly IScheduler scheduler;

        public LegacyScheduler(IScheduler scheduler)
        {
            this.scheduler = scheduler;
        }

        public void PauseTriggerGroup(string groupName)
        {
            scheduler.PauseTriggers(GroupMatcher<TriggerKey>.GroupEquals(groupName));
        }

        /// <summary>Nothing to resume once the scheduler has stopped (a worker that ends after the stop).</summary>
        public void ResumeTriggerGroup(string groupName)
        {
            if (!scheduler.IsShutdown) scheduler.ResumeTriggers(GroupMatcher<TriggerKey>.GroupEquals(groupName));
        }
    }
}
