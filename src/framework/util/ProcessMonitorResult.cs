namespace dradaria.agent.framework.util
{
    /// <summary>
    /// What became of a task's process: its pid, exit code (-1 when unknown), standard output and error.
    /// </summary>
    public class ProcessMonitorResult
    {
        private readonly int pid;
        private readonly int exitCode;
        private readonly string stdError;
        private readonly string stdOutput;

        public ProcessMonitorResult(int pid, int exitCode, string stdError, string stdOutput)
        {
            this.pid = pid;
            this.exitCode = exitCode;
            this.stdError = stdError;
            this.stdOutput = stdOutput;
        }

        public int GetPid()
        {
            return pid;
        }

        public int GetExitCode()
        {
            return exitCode;
        }

        public string GetStdError()
        {
            return stdError;
        }

        public string GetStdOutput()
        {
            return stdOutput;
        }
    }
}
