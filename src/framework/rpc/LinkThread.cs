using System;
using System.Threading;
using log4net;

namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// A background thread of the server link that repeats Step until stopped; a Step that throws is
    /// logged and followed by a pause. Stop ends a Pause at once.
    /// </summary>
    public abstract class LinkThread
    {
        protected const int ErrorPauseMilliseconds = 10000;
        protected readonly object Gate = new object();
        protected readonly AgentLog Logger;
        private readonly string name;
        private Thread thread;
        private volatile bool running;

        protected LinkThread(string name)
        {
            this.name = name;
            Logger = new AgentLog(LogManager.GetLogger(GetType()));
        }

        public void Start()
        {
            lock (Gate)
            {
                running = true;
                if (thread != null && thread.IsAlive) return;
                thread = new Thread(Run);
                thread.Name = name;
                thread.IsBackground = true;
                thread.Start();
            }
        }

        public void Stop()
        {
            lock (Gate)
            {
                running = false;
                Monitor.PulseAll(Gate);
            }
        }

        protected abstract void Step();

        /// <summary>Waits the given time (Timeout.Infinite: until pulsed on Gate) unless stopped.</summary>
        protected void Pause(int milliseconds)
        {
            lock (Gate)
            {
                if (running) Monitor.Wait(Gate, milliseconds);
            }
        }

        private void Run()
        {
            while (running)
            {
                try
                {
                    Step();
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled) Logger.Error(name + " failed", e);
                    Pause(ErrorPauseMilliseconds);
                }
            }
        }
    }
}
