/*
 * Stores one kind of server configuration per public method under a fixed name plus ".xml", all
 * through Keep, which also keeps WSUSServerErrors in step with the outcome: a successful write
 * clears that operation's entry, and a failed one stores the exception message before rethrowing
 * to the caller.
 */
using System;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace WSUSManager
{
    /// <summary>
    /// Keeps the WSUS group, server and patch approval configuration the server sends; a failure is
    /// recorded in WSUSServerErrors for the WSUS Status Service.
    /// </summary>
    public class WSUSConfigManager
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(WSUSConfigManager)));

        public static void GenerateWSUSGrpConfig(T_Config[] configData)
        {
            Keep("WSUSGroupConfig", configData);
        }

        public static void GenerateWSUSServerConfig(T_Config[] configData)
        {
            Keep("WSUSServerConfig", configData);
        }

        public static void SubmitPatchApprovals(T_Config[] configData)
        {
            Keep("WSUSPatchApproval", configData);
        }

        private static void Keep(string configType, T_Config[] configData)
        {
            try
            {
                Utility.KeepConfigData(configType + ".xml", configData);
                // Passing null removes the entry, and WSUSServerErrors flags a change only when
                // the stored message differs, so repeated successes raise no change.
                WSUSServerErrors.Instance.Report(configType, null);
                if (Logger.IsInfoEnabled) Logger.InfoFormat("{0} kept ({1} items)", configType, configData.Length);
            }
            catch (Exception e)
            {
                WSUSServerErrors.Instance.Report(configType, e.Message);
                // The error entry is set before the rethrow, so the status record holds it
                // whatever the caller does with the exception.
                throw;
            }
        }
    }
}
