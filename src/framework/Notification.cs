using System.Threading;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Handed in with a queued work item; set when the work item has been done.
    /// </summary>
    public class Notification
    {
        private readonly ManualResetEvent done = new ManualResetEvent(false);

        public void Set()
        {
            done.Set();
        }

        public bool Wait(int millisecondsTimeout)
        {
            return done.WaitOne(millisecondsTimeout);
        }
    }
}
