using System;
using System.Collections.Generic;
using System.Threading;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Watches the agent's worker threads (TriggeredThreadUsingDelegates): once started, it checks
    /// every minute that each one that should run is alive, and restarts one that has died.
    /// </summary>
    public class CriticalThreads
    {
        private static readonly CriticalThreads instance = new CriticalThreads();
        private readonly List<TriggeredThreadUsingDelegates> threads = new List<TriggeredThreadUsingDelegates>();
        private Timer timer;

        public static CriticalThreads Instance
        {
            get { return instance; }
        }

        public AgentLog Logger { get; set; } = new AgentLog(log4net.LogManager.GetLogger(typeof(CriticalThreads)));

        public void Register(TriggeredThreadUsingDelegates thread)
        {
            lock (threads)
            {
                if (!threads.Contains(thread)) threads.Add(thread);
            }
        }

        public void Start()
        {
            lock (threads)
            {
                if (timer == null) timer = new Timer(Check, null, 60000, 60000);
            }
        }

        private void Check(object state)
        {
            TriggeredThreadUsingDelegates[] watched;
            lock (threads) watched = threads.ToArray();
            foreach (TriggeredThreadUsingDelegates thread in watched)
            {
                if (thread.IsRunning && !thread.IsAlive)
                {
                    if (Logger.IsErrorEnabled) Logger.Error("Critical thread " + thread.Name + " has died; restarting it");
                    thread.Start();
                }
            }
        }
    }
}
