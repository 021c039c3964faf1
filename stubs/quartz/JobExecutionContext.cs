// Stand-in: Quartz.NET 1.x's JobExecutionContext, as the agent calls it, handed on to Quartz 2.3.1's IJobExecutionContext.
namespace Quartz
{
    public class JobExecutionContext
    {
        private readonly IJobExecutionContext context;

        public JobExecutionContext(IJobExecutionContext context)
        {
            this.context = context;
        }

        public LegacyScheduler Scheduler
        {
            get { return new LegacyScheduler(context.Scheduler); }
        }

        public JobDetail JobDetail
        {
            get { return new JobDetail(context.JobDetail); }
        }
    }
}
