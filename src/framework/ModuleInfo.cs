/*
 * Groups, for each task kind the agent creates on its own, a service id, the module DLL file name
 * and the full class name inside it. The class name has to match the type's namespace-qualified
 * name in that DLL exactly. Being const, the values are copied into each assembly that uses them.
 */
namespace dradaria.agent.framework
{
    /// <summary>
    /// The modules of the tasks the agent builds itself: service id, module DLL and class.
    /// </summary>
    public static class ModuleInfo
    {
        /// <summary>
        /// Service ids are strings, running from "8000" to "8006" across the groups.
        /// </summary>
        public const string ASSET_DISCO_SERVICE_ID = "8000";
        public const string ASSET_LOCAL_DISCO_MODULE = "AssetDiscoveryModule.dll";
        public const string ASSET_LOCAL_DISCO_CLASSNAME = "dradaria.agent.module.asset.LocalAssetDiscovery";

        public const string INTERFACE_DISCO_SERVICE_ID = "8001";
        public const string INTERFACE_DISCO_MODULE = "InterfaceDiscoveryModule.dll";
        public const string INTERFACE_DISCO_CLASSNAME = "dradaria.agent.module.interfacedisco.InterfaceDiscovery";

        public const string VERITAS_DISCO_SERVICE_ID = "8002";
        public const string VERITAS_DISCO_MODULE = "VeritasModule.dll";
        public const string VERITAS_DISCO_CLASSNAME = "dradaria.agent.module.veritas.VeritasDiscovery";

        public const string REMOTE_TASK_SERVICE_ID = "8003";
        public const string REMOTE_TASK_MODULE = "RemoteExecutionModule.dll";
        public const string REMOTE_TASK_CLASSNAME = "dradaria.agent.module.remote.RemoteExecution";

        public const string ACTION_TASK_SERVICE_ID = "8004";
        public const string ACTION_TASK_MODULE = "ActionModule.dll";
        public const string ACTION_TASK_CLASSNAME = "dradaria.agent.module.action.Action";

        public const string UPGRADE_TASK_SERVICE_ID = "8005";
        public const string UPGRADE_TASK_MODULE = "UpgradeModule.dll";
        public const string UPGRADE_TASK_CLASSNAME = "dradaria.agent.module.upgrade.Upgrade";

        /// <summary>
        /// One service id serves two classes, the AV1 scan task and the AV1 quarantine task, both
        /// in EndpointSecurityModule.dll, so the service id alone does not tell which class a task
        /// needs.
        /// </summary>
        public const string ENDPOINT_SECURITY_TASK_SERVICE_ID = "8006";
        public const string ENDPOINT_SECURITY_AV1_SCAN_MANAGEMENT_TASK_MODULE = "EndpointSecurityModule.dll";
        public const string ENDPOINT_SECURITY_AV1_SCAN_MANAGEMENT_TASK_CLASSNAME = "dradaria.agent.module.endpointsecurity.AV1ScanTask";
        public const string ENDPOINT_SECURITY_AV1_QUARANTINE_MANAGEMENT_TASK_MODULE = "EndpointSecurityModule.dll";
        public const string ENDPOINT_SECURITY_AV1_QUARANTINE_MANAGEMENT_TASK_CLASSNAME = "dradaria.agent.module.endpointsecurity.AV1QuarantineTask";
        /// <summary>
        /// The WSUS cleanup entries name a DLL and class but no service id of their own.
        /// </summary>
        public const string WSUS_CLEANUP_MANAGEMENT_TASK_MODULE = "WSUSModule.dll";
        public const string WSUS_CLEANUP_MANAGEMENT_TASK_CLASSNAME = "dradaria.agent.module.wsus.WSUSCleanupTask";
    }
}
