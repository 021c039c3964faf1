using System;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Reports on a management task's process: its saved output, or watching a running pid until it exits.
    /// </summary>
    public class ProcessMonitor
    {
        public delegate void CallbackDelegate(ProcessMonitorResult result);

        public ProcessMonitor(int remoteExecutionID, AgentLog logger)
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }

        public ProcessMonitor(int remoteExecutionID, int processID, int timeout, AgentLog logger)
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }

        public ProcessMonitorResult GetResults()
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }

        public void StartMonitoring(CallbackDelegate callback)
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }
    }
}
