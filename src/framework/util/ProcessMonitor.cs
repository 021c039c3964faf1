using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Reports on a management task's process: its saved output, or watching a running pid until it exits or its
    /// timeout (seconds; none when 0) passes. Whoever starts the process of a remote execution saves its output
    /// and exit code in the files that SavedOutputPath names.
    /// </summary>
    public class ProcessMonitor
    {
        public delegate void CallbackDelegate(ProcessMonitorResult result);

        private readonly int remoteExecutionID;
        private readonly int processID;
        private readonly int timeout;
        private readonly AgentLog logger;

        public ProcessMonitor(int remoteExecutionID, AgentLog logger) : this(remoteExecutionID, 0, 0, logger)
        {
        }

        public ProcessMonitor(int remoteExecutionID, int processID, int timeout, AgentLog logger)
        {
            this.remoteExecutionID = remoteExecutionID;
            this.processID = processID;
            this.timeout = timeout;
            this.logger = logger;
        }

        /// <summary>The saved "stdout", "stderr" or "exitcode" of a remote execution's process: out/config/ProcessOutput/ID.KIND.</summary>
        public static string SavedOutputPath(int remoteExecutionID, string kind)
        {
            return ConfigFile.PathOf(Path.Combine("ProcessOutput", remoteExecutionID + "." + kind));
        }

        public ProcessMonitorResult GetResults()
        {
            return Results(-1);
        }

        /// <summary>The saved output; the exit code saved, else the given one.</summary>
        private ProcessMonitorResult Results(int exitCode)
        {
            int saved;
            return new ProcessMonitorResult(processID, int.TryParse(ReadSaved("exitcode"), out saved) ? saved : exitCode,
                ReadSaved("stderr"), ReadSaved("stdout"));
        }

        public void StartMonitoring(CallbackDelegate callback)
        {
            Thread thread = new Thread(() => Monitor(callback));
            thread.Name = "ProcessMonitor " + processID;
            thread.IsBackground = true;
            thread.Start();
        }

        private void Monitor(CallbackDelegate callback)
        {
            int exitCode = -1;
            try
            {
                DateTime end = timeout > 0 ? DateTime.UtcNow.AddSeconds(timeout) : DateTime.MaxValue;
                using (Process process = Process.GetProcessById(processID))
                {
                    while (!process.HasExited && DateTime.UtcNow < end) Thread.Sleep(1000);
                    if (logger.IsInfoEnabled) logger.InfoFormat("Process {0} of RemoteExecutionID {1} exited: {2}", processID, remoteExecutionID, process.HasExited);
                    if (process.HasExited) exitCode = process.ExitCode;
                }
            }
            catch (Exception e)
            {
                // gone before it was watched, or its exit code is not available here (not a child of this process)
                if (logger.IsDebugEnabled) logger.Debug("Process " + processID + ": " + e.Message);
            }
            try
            {
                callback(Results(exitCode));
            }
            catch (Exception e)
            {
                logger.Error("Failed to report process " + processID + " of RemoteExecutionID " + remoteExecutionID, e);
            }
        }

        private string ReadSaved(string kind)
        {
            string path = SavedOutputPath(remoteExecutionID, kind);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }
}
