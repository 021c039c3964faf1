using System;
using System.Collections;
using System.Threading;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// A named background thread that runs its ExecuteTask handlers once for each queued argument,
    /// in order. A full queue (MaxQueueSize) drops the new argument. CriticalThreads watches it.
    /// </summary>
    public class TriggeredThreadUsingDelegates
    {
        private readonly string name;
        private readonly Queue queue = new Queue();
        private Thread thread;
        private volatile bool running;

        public TriggeredThreadUsingDelegates(string name)
        {
            this.name = name;
            MaxQueueSize = int.MaxValue;
            Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(TriggeredThreadUsingDelegates)));
        }

        public int MaxQueueSize { get; set; }
        public AgentLog Logger { get; set; }
        public string Name { get { return name; } }

        public event ExecuteTaskDelegate ExecuteTask;

        public bool IsAlive
        {
            get { return thread != null && thread.IsAlive; }
        }

        public bool IsRunning
        {
            get { return running; }
        }

        public void Start()
        {
            lock (queue)
            {
                if (IsAlive) return;
                running = true;
                thread = new Thread(Run);
                thread.Name = name;
                thread.IsBackground = true;
                thread.Start();
            }
            CriticalThreads.Instance.Register(this);
        }

        public void Stop()
        {
            lock (queue)
            {
                running = false;
                Monitor.PulseAll(queue);
            }
        }

        public void Enqueue(object arg)
        {
            Enqueue(arg, null);
        }

        public void Enqueue(object arg, Notification notification)
        {
            lock (queue)
            {
                if (queue.Count >= MaxQueueSize)
                {
                    if (Logger.IsWarnEnabled) Logger.WarnFormat("{0}: the queue is full ({1}), the new work item is dropped", name, MaxQueueSize);
                    return;
                }
                queue.Enqueue(new object[] { arg, notification });
                Monitor.Pulse(queue);
            }
        }

        private void Run()
        {
            while (running)
            {
                object[] item;
                lock (queue)
                {
                    while (running && queue.Count == 0) Monitor.Wait(queue);
                    if (!running) return;
                    item = (object[])queue.Dequeue();
                }
                try
                {
                    ExecuteTaskDelegate handler = ExecuteTask;
                    if (handler != null) handler(item[0]);
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled) Logger.Error(name + ": the work item failed", e);
                }
                finally
                {
                    Notification notification = item[1] as Notification;
                    if (notification != null) notification.Set();
                }
            }
        }
    }
}
