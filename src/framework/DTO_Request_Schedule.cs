using System;

namespace dradaria.agent.framework
{
    /// <summary>
    /// One schedule of a Quartz-scheduled request: the scheduler type (a Keys.SCHEDULER_* value) and its
    /// schedule (seconds of delay for run once, minutes for an interval, else a cron expression).
    /// </summary>
    [Serializable]
    public class DTO_Request_Schedule
    {
        public DTO_Request_Schedule(string schedulerType, string schedule)
        {
            SchedulerType = schedulerType;
            Schedule = schedule;
        }

        public string SchedulerType { get; private set; }
        public string Schedule { get; private set; }
    }
}
