/*
 * Declares the requests the Agent Monitor can make of the agent: counts and listings of task
 * tables, threads, responses and modules, plus commands that return a string. Both sides of the
 * remoting channel use this interface, so a change to any signature has to reach both of them.
 */
namespace dradaria.agent.framework
{
    /// <summary>
    /// What the Agent Monitor asks the running agent over .NET Remoting (RemotingObject answers it).
    /// </summary>
    public interface IRemotingObject
    {
        string GetServerStatus();
        /// <summary>
        /// Each count pairs with the listing after it; they are two separate remote calls, so tasks
        /// can change between them and the listing need not hold as many entries as the count gave.
        /// </summary>
        int GetScanTaskCount();
        string GetScanTasks(string TaskId);
        int GetActionTaskCount();
        string GetActionTasks(string TaskId);
        int GetAssetDiscoTaskCount();
        string GetAssetDiscoTasks(string TaskId);
        int GetInterfaceDiscoTaskCount();
        string GetInterfaceDiscoTasks(string TaskId);
        int GetVeritasDiscoTaskCount();
        string GetVeritasDiscoTasks(string TaskId);
        int GetRemoteTaskCount();
        string GetRemoteTasks(string TaskId);
        int GetTotalThreadCount();
        int GetBusyThreadCount();
        string GetBusyThreads(string WorkThreadId);
        int GetScanTaskResponseCount();
        string GetScanTaskResponses(string TaskId);
        int GetNonScanTaskResponseCount();
        string GetNonScanTaskResponses(string TaskId);
        int GetModulesCount();
        string GetModules(string ServiceId);
        string GetProbeRepositoryServerMessage();
        string RunESMaintenance_UpdateCatalog();
        string StopOnDemandScan(string ScanID);
        string ReApplyAV1ConfigFiles();
        string DoCheckConfig();
        string DoGetConfig_Appliance();
        string DoGetConfig_EndpointSecurity();
        string DisconnectSharpSSHTunnel();
        string SetEndpointSecurityConfigValue(string key, string value);
        string SetRCConfigValue(string key, string value);
        string GetConfigTypeSignatures();
        int GetApplianceID();
        string GetPendingJobsInQScheduler();
    }
}
