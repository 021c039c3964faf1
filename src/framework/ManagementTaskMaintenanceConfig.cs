/*
 * Keeps a list of process records in a file and changes it by reading the whole file, editing the
 * copy and writing it back. The singleton serves as the lock for each of these steps, so calls
 * within this process do not interleave. The methods work on the loaded copy, not on the
 * singleton's own Records.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The processes that management and remote execution tasks started and that have not been
    /// reported yet, kept in out/config/ManagementTaskMaintenanceConfig.xml.
    /// </summary>
    [Serializable]
    public class ManagementTaskMaintenanceConfig
    {
        [Serializable]
        public class ProcessStatusInfo
        {
            public int ProcessID { get; set; }
            public int RemoteExecutionID { get; set; }
            public string DeviceURI { get; set; }
            public string UserName { get; set; }
            /// <summary>Seconds the process may run before its monitor stops waiting.</summary>
            public int Timeout { get; set; }
        }

        /// <summary>
        /// Serves as the lock object and accessor; its own Records list is not what the methods
        /// below read or write.
        /// </summary>
        private static readonly ManagementTaskMaintenanceConfig instance = new ManagementTaskMaintenanceConfig();

        public static ManagementTaskMaintenanceConfig Instance
        {
            get { return instance; }
        }

        public List<ProcessStatusInfo> Records { get; set; } = new List<ProcessStatusInfo>();

        public void CreateInitialFile(AgentLog logger)
        {
            lock (instance)
            {
                // An existing file is left as it is; only a missing one is written, empty, and a
                // failed write is logged rather than thrown.
                if (System.IO.File.Exists(ConfigFile.PathOf(GetType().Name + ".xml"))) return;
                try
                {
                    ConfigFile.Save(new ManagementTaskMaintenanceConfig());
                }
                catch (Exception e)
                {
                    logger.Error("Failed to create the in-progress tasks file", e);
                }
            }
        }

        public ArrayList GetRecords(AgentLog logger)
        {
            lock (instance)
            {
                // Callers get a new ArrayList, so changing it does not change the file.
                return new ArrayList(ConfigFile.Load<ManagementTaskMaintenanceConfig>().Records);
            }
        }

        public void AddRecord(ProcessStatusInfo record, AgentLog logger)
        {
            lock (instance)
            {
                ManagementTaskMaintenanceConfig saved = ConfigFile.Load<ManagementTaskMaintenanceConfig>();
                // There is no duplicate check, so the same RemoteExecutionID can be recorded
                // twice.
                saved.Records.Add(record);
                ConfigFile.Save(saved);
                if (logger.IsDebugEnabled) logger.DebugFormat("Recorded process {0} of RemoteExecutionID {1}", record.ProcessID, record.RemoteExecutionID);
            }
        }

        public void DeleteRecord(int remoteExecutionID, AgentLog logger)
        {
            lock (instance)
            {
                ManagementTaskMaintenanceConfig saved = ConfigFile.Load<ManagementTaskMaintenanceConfig>();
                // Removes every record of that id; when none match, the file is still rewritten
                // unchanged.
                saved.Records.RemoveAll(r => r.RemoteExecutionID == remoteExecutionID);
                ConfigFile.Save(saved);
                if (logger.IsDebugEnabled) logger.DebugFormat("Deleted the record of RemoteExecutionID {0}", remoteExecutionID);
            }
        }
    }
}
