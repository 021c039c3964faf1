/*
 * LaunchHealing is called with a request and its scan response and changes request state (batch
 * counters, RemediationInProgress, PostRetryCount, Submit, scan interval) that the next call
 * reads, so calls for one request must come in order. It takes one of two paths. While post
 * retries run, it only counts the retry and sets the next scan. Otherwise it opens a new batch if
 * the old one has run out, counts the heal, runs the action, and writes the resulting status to
 * the request and to each data item.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.Selfhealing
{
    /// <summary>
    /// Runs a task's self-healing: restarts the selected service or runs the selected script (from ScriptDirectory,
    /// with the task's command line). Each heal counts in the batch of SHMaxCountInterval seconds that SHBatchStartTm
    /// opened and is reported in the T_SelfHealStatus of the scan data. With post retries the task is then rescanned
    /// (first after PauseAfterSH seconds, then every PostRetryInterval seconds) without submitting and without healing
    /// again, until MaxPostRetries rescans are done or its state leaves the self-healing states.
    /// </summary>
    public class Remediate
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(Remediate)));
        /// <summary>
        /// Five minutes: the wait for a service to stop and to start, and for a script to exit.
        /// </summary>
        private const int TimeoutMs = 300000;

        /// <summary>Where the selected scripts live: the scripts folder beside bin.</summary>
        public static string ScriptDirectory
        {
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "scripts")); }
        }

        public void LaunchHealing(DTORequest request, DTOResponse response)
        {
            if (request.RemediationInProgress)
            {
                // With MaxPostRetries = 3, rescans 1 and 2 leave Submit false and wait
                // PostRetryInterval; at 3, Submit becomes true and the interval returns to
                // ActualScanInterval.
                request.PostRetryCount++;
                request.Submit = request.PostRetryCount >= request.MaxPostRetries;
                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, post retry {1} of {2}", request.TaskID, request.PostRetryCount, request.MaxPostRetries);
                request.setScanInterval(request.Submit ? request.ActualScanInterval : request.PostRetryInterval);
                return;
            }
            DateTime now = DateTime.Now;
            // With SHMaxCountInterval = 3600 and a batch opened at 10:00, a heal at 10:30 counts
            // as the second; a heal at 11:00 or later opens a new batch and counts as the first.
            if (!request.SHBatchStartTm.HasValue || (now - request.SHBatchStartTm.Value).TotalSeconds >= request.SHMaxCountInterval)
            {
                request.SHBatchStartTm = now;
                request.SHCurrentCount = 0;
            }
            request.SHCurrentCount++;
            // Any SHType other than restartservice runs the selected script.
            bool service = request.SHType == RemediationKeys.SH_RESTARTSERVICE;
            T_SelfHealStatus status = new T_SelfHealStatus();
            status.SelfHealType = request.SHType;
            status.SelfHealTypeDetail = service ? request.SHServiceName : request.SHSelectedScript;
            status.NumberOfRetries = request.SHCurrentCount;
            try
            {
                // RestartService returns 0 unless it throws, so a service failure (for example a
                // WaitForStatus timeout) reaches the catch and is reported as failed with the
                // exception's message.
                int exitCode = service ? RestartService(request.SHServiceName) : RunScript(request.SHSelectedScript, request.SHCommandLine);
                status.SelfHealStatus = exitCode == 0 ? RemediationKeys.SH_SUCCESS : RemediationKeys.SH_FAILED;
                status.Message = service ? "Service restarted" : "Script exited with code " + exitCode;
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) Logger.Error("TaskID: " + request.TaskID + ", self-healing " + status.SelfHealTypeDetail + " failed", e);
                status.SelfHealStatus = RemediationKeys.SH_FAILED;
                status.Message = e.Message;
            }
            if (Logger.IsInfoEnabled) Logger.InfoFormat("TaskID: {0}, self-healing {1} ({2}): {3}", request.TaskID, status.SelfHealTypeDetail, request.SHCurrentCount, status.Message);
            request.SelfhealStatus = status;
            // Items that are not T_DataWithState come back null from GetDataWithState and are
            // skipped.
            foreach (T_DataWithState data in response.GetDataWithState())
            {
                if (data != null) data.SelfHealing = status;
            }
            // Without post retries the data is submitted at once. A positive PauseAfterSH sets the
            // first wait either way; with PauseAfterSH = 0 and MaxPostRetries = 2 the first rescan
            // waits PostRetryInterval.
            request.RemediationInProgress = request.MaxPostRetries > 0;
            request.Submit = !request.RemediationInProgress;
            request.setScanInterval(request.PauseAfterSH > 0 ? request.PauseAfterSH
                : request.RemediationInProgress ? request.PostRetryInterval : request.ActualScanInterval);
        }

        private static int RestartService(string name)
        {
            TimeSpan wait = TimeSpan.FromMilliseconds(TimeoutMs);
            using (ServiceController service = new ServiceController(name))
            {
                // Stopping is skipped when the service is already stopped, so Start is only called
                // on a stopped service.
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, wait);
                }
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, wait);
            }
            return 0;
        }

        private static int RunScript(string script, string commandLine)
        {
            // The script is resolved under ScriptDirectory and started without the shell; a null
            // command line gives no arguments.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(ScriptDirectory, script), commandLine ?? "");
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                // On timeout the process is left running, and the heal is reported as failed
                // through the exception.
                if (!process.WaitForExit(TimeoutMs)) throw new System.TimeoutException("Script " + script + " still runs after " + TimeoutMs / 1000 + " s");
                return process.ExitCode;
            }
        }
    }
}
