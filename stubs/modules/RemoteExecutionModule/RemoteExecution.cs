// Stand-in for the remote execution module: runs the task's command line on this machine. The process is recorded
// for ManagementTaskMaintenance and its output saved where ProcessMonitor reads it; one that outlives the
// task's Timeout (seconds) is left to ManagementTaskMaintenance to report.
using System;
using System.Diagnostics;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.remote
{
    public class RemoteExecution : NBaseModule
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(RemoteExecution)));

        public override DTOResponse Execute(DTORequest request)
        {
            int id = request.TaskID;
            string device = ModuleResult.Parameter(request, Keys.DeviceUriList);
            string command = ModuleResult.Parameter(request, "CommandLine");
            if (string.IsNullOrEmpty(command))
            {
                return ModuleResult.Remote(request, device, "1", "No command line");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ProcessMonitor.SavedOutputPath(id, "stdout")));
            string script = string.Format("({0}) >'{1}' 2>'{2}'; echo $? >'{3}'", command, ProcessMonitor.SavedOutputPath(id, "stdout"),
                ProcessMonitor.SavedOutputPath(id, "stderr"), ProcessMonitor.SavedOutputPath(id, "exitcode"));
            File.Delete(ProcessMonitor.SavedOutputPath(id, "exitcode"));
            Process process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + script.Replace("\"", "\\\"") + "\"") { UseShellExecute = false });
            int timeout = int.Parse(ModuleResult.Parameter(request, "Timeout") ?? "60");
            ManagementTaskMaintenanceConfig.Instance.AddRecord(new ManagementTaskMaintenanceConfig.ProcessStatusInfo
            {
                ProcessID = process.Id, RemoteExecutionID = id, DeviceURI = device, Timeout = timeout
            }, Logger);
            if (!process.WaitForExit(timeout * 1000))
            {
                return null;
            }
            ManagementTaskMaintenanceConfig.Instance.DeleteRecord(id, Logger);
            ProcessMonitorResult result = new ProcessMonitor(id, Logger).GetResults();
            return ModuleResult.Remote(request, device, result.GetExitCode().ToString(), result.GetStdOutput() + result.GetStdError());
        }
    }
}
