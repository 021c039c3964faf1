using System;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// What became of a task's process: its pid, exit code, standard output and error.
    /// </summary>
    public class ProcessMonitorResult
    {
        public int GetPid()
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }

        public int GetExitCode()
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }

        public string GetStdError()
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }

        public string GetStdOutput()
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }
    }
}
