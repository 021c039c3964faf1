using Quartz;

namespace QTaskScheduler
{
    /// <summary>
    /// Tells the agent when a scheduled task's trigger fires.
    /// </summary>
    public class QJobListener
    {
        public delegate void NewTriggerReceivedEventHandler(JobExecutionContext context);

        public event NewTriggerReceivedEventHandler NewTriggerReceived;
    }
}
