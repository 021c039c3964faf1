/*
 * Raises NewTriggerReceived, with the Quartz context wrapped in JobExecutionContext, just before a
 * job runs; vetoed and finished jobs raise nothing.
 */
using Quartz;

namespace QTaskScheduler
{
    /// <summary>
    /// Tells the agent when a scheduled task's trigger fires.
    /// </summary>
    public class QJobListener : IJobListener
    {
        public delegate void NewTriggerReceivedEventHandler(JobExecutionContext context);

        public event NewTriggerReceivedEventHandler NewTriggerReceived;

        public string Name
        {
            get { return "QJobListener"; }
        }

        public void JobToBeExecuted(IJobExecutionContext context)
        {
            // Copying the event to a local first keeps a handler removed after the null check from
            // causing a null call.
            NewTriggerReceivedEventHandler handler = NewTriggerReceived;
            if (handler != null) handler(new JobExecutionContext(context));
        }

        public void JobExecutionVetoed(IJobExecutionContext context)
        {
        }

        public void JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException)
        {
        }
    }
}
