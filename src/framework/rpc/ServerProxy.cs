using System;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// The agent's link to the central server.
    /// </summary>
    public class ServerProxy
    {
        private static readonly ServerProxy instance = new ServerProxy();

        public static ServerProxy Instance
        {
            get { return instance; }
        }

        public bool applianceSelfRegistration(T_ApplianceRegistration registration, ref int applianceID, ref int retryMinutes, ref string message)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public T_KeyValuePair[] CheckConfig()
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public T_Config[] GetConfig(string[] configTypes)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public bool isConfigRequired(out bool appliance, out bool scanmodule, out bool scantask, out bool reload, out bool job, out bool actionmodule, out bool actiontask, out bool discoverymodule, out bool discoveryjob, out bool remoteexecutiontask, out bool statePriority)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public T_MMS_Module[] ListModules()
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public void getApplianceConfig(out T_Appliance appliance, out T_ConfigValue[] configValues)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public T_TaskConfig2[] getTaskList(bool changedOnly)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public T_MMS_AssetJobTask[] getAssetDiscoJobTaskList(bool changedOnly, int applianceID)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public T_InterfaceJob[] getInterfaceTaskList()
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public T_Action[] getRemediationTaskList()
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public T_DiscoveryJobConfig[] getVeritasDiscoJobTaskList(bool changedOnly)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public void getTaskStateStatusPriority(out T_TasksStateStatusPriority[] result)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public void SendApplianceRestartedMessage()
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public T_RemoteExecutionTask[] getRemoteExecutionTaskList(bool isStartUp, bool isXmpp)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public T_ManagementTask[] GetManagementTasks(bool isStartUp)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }
    }
}
