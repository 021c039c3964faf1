/*
 * Keeps the RSM and VNC configuration arrays the server sends as two named files through Utility,
 * and changes a single setting inside them. Whole-file writes and single-setting changes take the
 * same lock on the one instance, so a setting change cannot interleave with a file being replaced.
 * SetConfigValue searches the RSM file first, then the VNC file, and stops at the first entry
 * whose key1 matches.
 */
using System;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace RemoteControl
{
    /// <summary>
    /// Keeps the remote control (RSM, VNC) configuration the server sends.
    /// </summary>
    public class RemoteControlMainentance
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(RemoteControlMainentance)));
        /// <summary>
        /// The order matters: SetConfigValue searches the files in this order, and the DealWith
        /// methods index into the array (0 is RSM, 1 is VNC).
        /// </summary>
        private static readonly string[] ConfigFiles = { "RemoteSupportManager.xml", "VNC.xml" };
        private static readonly RemoteControlMainentance instance = new RemoteControlMainentance();

        public static RemoteControlMainentance Instance
        {
            get { return instance; }
        }

        /// <summary>Sets the kept RSM or VNC setting named key (its Key1) to value.</summary>
        public void SetConfigValue(string key, string value)
        {
            lock (this)
            {
                foreach (string fileName in ConfigFiles)
                {
                    T_Config[] configData;
                    try
                    {
                        configData = Utility.ReadConfigData(fileName);
                    }
                    catch (FileNotFoundException)
                    {
                        // A file whose read throws FileNotFoundException is skipped, so a key kept
                        // only in VNC.xml is still found when RSM.xml does not exist.
                        continue;
                    }
                    T_Config setting = Array.Find(configData, c => c.key1 == key);
                    if (setting != null)
                    {
                        // The setting's values become a one-element array, so any other values it
                        // held are dropped.
                        setting.values = new string[] { value };
                        Utility.KeepConfigData(fileName, configData);
                        if (Logger.IsInfoEnabled) Logger.InfoFormat("Remote control setting {0} set in {1}", key, fileName);
                        return;
                    }
                }
            }
            // Reached when no file holds the key, including when neither file exists.
            throw new ArgumentException("No remote control setting " + key);
        }

        public void DealWithRSMConfigType(T_Config[] configData)
        {
            Keep(ConfigFiles[0], configData);
        }

        public void DealWithVNCConfigType(T_Config[] configData)
        {
            Keep(ConfigFiles[1], configData);
        }

        private void Keep(string fileName, T_Config[] configData)
        {
            lock (this)
            {
                Utility.KeepConfigData(fileName, configData);
            }
            if (Logger.IsInfoEnabled) Logger.InfoFormat("Remote control configuration kept in {0} ({1} items)", fileName, configData.Length);
        }
    }
}
