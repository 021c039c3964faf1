using System;
using dradaria.agent.framework;
using Quartz;
using Quartz.Job;

namespace QTaskScheduler
{
    /// <summary>
    /// Puts a request's schedules on the Quartz scheduler: one job named after the task id (its "request" in the
    /// job data) in the given group, with one trigger per schedule in the trigger group named after the task id.
    /// </summary>
    public static class QSchedulerUtil
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(QSchedulerUtil)));

        public static bool AddTask2QSchedule(DTORequest request, string groupKey)
        {
            string taskId = request.TaskID.ToString();
            try
            {
                IJobDetail job = JobBuilder.Create<NoOpJob>().WithIdentity(taskId, groupKey).Build();
                job.JobDataMap["request"] = request;
                Quartz.Collection.HashSet<ITrigger> triggers = new Quartz.Collection.HashSet<ITrigger>();
                foreach (DTO_Request_Schedule schedule in request.Schedules)
                {
                    triggers.Add(BuildTrigger(schedule, taskId + "_" + triggers.Count, taskId));
                }
                QuartzExtended.Instance.QScheduler.DeleteJob(job.Key); // with the triggers of the old schedules
                QuartzExtended.Instance.QScheduler.ScheduleJob(job, triggers, true);
                if (Logger.IsInfoEnabled) Logger.InfoFormat("TaskID: {0} scheduled with {1} trigger(s)", taskId, triggers.Count);
                return true;
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) Logger.Error("TaskID: " + taskId + ", failed to schedule the task", e);
                return false;
            }
        }

        public static void RemoveTaskFromQSchedule(DTORequest request, string groupKey)
        {
            bool deleted = QuartzExtended.Instance.QScheduler.DeleteJob(new JobKey(request.TaskID.ToString(), groupKey));
            if (Logger.IsInfoEnabled) Logger.InfoFormat("TaskID: {0} removed from the schedule: {1}", request.TaskID, deleted);
        }

        /// <summary>Run once: the schedule is seconds of delay; interval: minutes; else a cron expression.</summary>
        private static ITrigger BuildTrigger(DTO_Request_Schedule schedule, string name, string group)
        {
            TriggerBuilder trigger = TriggerBuilder.Create().WithIdentity(name, group);
            if (Keys.SCHEDULER_RUN_ONCE.Equals(schedule.SchedulerType))
                return trigger.StartAt(DateTimeOffset.UtcNow.AddSeconds(double.Parse(schedule.Schedule))).Build();
            if (Keys.SCHEDULER_INTERVAL_BASED.Equals(schedule.SchedulerType))
                return trigger.StartNow().WithSimpleSchedule(s => s.WithInterval(TimeSpan.FromMinutes(double.Parse(schedule.Schedule))).RepeatForever()).Build();
            return trigger.WithCronSchedule(schedule.Schedule).Build();
        }
    }
}
