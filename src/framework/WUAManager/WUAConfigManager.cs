using System;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace WUAManager
{
    /// <summary>
    /// Keeps the Windows Update Agent configuration the server sends and flags it for the PatchStatusService task.
    /// </summary>
    public class WUAConfigManager
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(WUAConfigManager)));

        public static void GenerateConfigData(T_Config[] configData)
        {
            Utility.KeepConfigData("WUA.xml", configData);
            ApplianceConfig.Instance.WUAConfigUpdated = true;
            ApplianceConfig.Instance.Save();
            if (Logger.IsInfoEnabled) Logger.Info("WUA configuration kept; the PatchStatusService task scans at its next turn.");
        }
    }
}
