/*
 * Turns check-config triggers into NewCheckConfigDataReceived events that name the config types
 * whose server-reported value has changed since the last check. Three triggers feed one background
 * worker. A scheduled CheckConfig call and the messageid 1 XMPP update both enqueue no data, which
 * makes the worker fetch the list from ServerProxy.CheckConfig, while an XMPP check-config message
 * enqueues the list it carries. On the worker, ExecuteCheckConfig unpacks the queued array and
 * DoCheckConfig fetches data if needed. DealWithCheckConfigData then keeps the highest value per
 * known type, compares each with the values remembered in knownCheckConfigValues and raises the
 * event for those that differ. ForceGetConfig skips all of this and raises the event at once for a
 * single type.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;
using System.IO;
using System.Xml.Serialization;

namespace dradaria.agent.controller
{
    /*
     * This class is an adapter to client calls to ServerProxy.CheckConfig (get check config data) and ServerProxy.GetConfig.
     * It will raise new events which notify clients when new config is needed.
     */
    class CheckConfigAdapter : IDisposable
    {
        /// <summary>
        /// Shared by the adapter and its worker thread; replace it through the Logger property so
        /// both stay in step.
        /// </summary>
        private AgentLog logger;
        /// <summary>
        /// Background worker that runs ExecuteCheckConfig for each queued Object[] of the form {
        /// T_KeyValuePair[] or null, bool isXMPP }, so every check runs off the caller's thread.
        /// </summary>
        private TriggeredThreadUsingDelegates workerThread;

        #region Singleton ctor, field and property
        /// <summary>
        /// Built by the static initializer no later than the first use of Instance, so merely
        /// touching Instance subscribes to HttpBindClient events and starts the worker.
        /// </summary>
        private static readonly CheckConfigAdapter instance = new CheckConfigAdapter();

        private CheckConfigAdapter()
        {
            logger = new AgentLog(log4net.LogManager.GetLogger(typeof(CheckConfigAdapter)));
            // Both subscriptions go through HttpBindClient.Instance, so constructing the adapter
            // also touches that singleton; matching XMPP messages arriving from then on are routed
            // into the worker queue.
            HttpBindClient.Instance.XMPPCheckConfigMessageReceived += new HttpBindClient.XMPPCheckConfigMessageReceivedEventHandler(OnXMPPCheckConfigMessageReceived);
            HttpBindClient.Instance.XmppUpdate += new HttpBindClient.XmppUpdateHandler(OnXMPPUpdateMessageReceived);
            workerThread = new TriggeredThreadUsingDelegates("CheckConfigAdapter");
            workerThread.MaxQueueSize = 1;
            workerThread.ExecuteTask += new ExecuteTaskDelegate(ExecuteCheckConfig);
            workerThread.Logger = logger;
            workerThread.Start();
        }

        public static CheckConfigAdapter Instance
        {
            get { return CheckConfigAdapter.instance; }
        }
        #endregion

        /// <summary>
        /// Raised with the config types to fetch and whether the trigger came over XMPP;
        /// DealWithCheckConfigData raises it on the worker thread, ForceGetConfig on its caller's
        /// thread.
        /// </summary>
        public event NewCheckConfigDataReceivedEventHandler NewCheckConfigDataReceived;

        /// <summary>
        /// Setting this also swaps the worker thread's logger, which is how the test harness sends
        /// all output to the console.
        /// </summary>
        public AgentLog Logger
        {
            get
            {
                return this.logger;
            }
            set
            {
                this.logger = value;
                this.workerThread.Logger = value;
            }
        }

        /// <summary>
        /// Worker callback. arg is expected to be the two-element Object[] built by the enqueueing
        /// methods; a bad element is logged and replaced with a default instead of aborting, and
        /// anything else thrown, including from DoCheckConfig, is logged and swallowed here.
        /// </summary>
        private void ExecuteCheckConfig(Object arg)
        {
            try
            {
                if (this.logger.IsWarnEnabled)
                {
                    this.logger.Warn("ExecuteCheckConfig - begin");
                }
                // If arg is not an Object[], this cast throws and the outer catch ends this run
                // without any check.
                Object[] parameters = (Object[])arg;
                T_KeyValuePair[] checkConfig;
                try
                {
                    // A stored null casts cleanly to null, which is how the scheduled and
                    // messageid 1 triggers ask DoCheckConfig to query the server.
                    checkConfig = (T_KeyValuePair[])parameters[0];
                }
                catch (Exception e)
                {
                    if (this.logger.IsErrorEnabled)
                    {
                        this.logger.Error("Error getting the configItems argument in ExecuteCheckConfig(...): " + e);
                    }
                    // Falling back to null means a malformed data slot still leads to a full
                    // server CheckConfig rather than no check.
                    checkConfig = null;
                }
                bool isXMPP;
                try
                {
                    isXMPP = (bool)parameters[1];
                }
                catch (Exception e)
                {
                    if (this.logger.IsErrorEnabled)
                    {
                        this.logger.Error("Error getting the isXMPP argument in ExecuteCheckConfig(...): " + e);
                    }
                    // The fallback matches the flag used by the scheduled CheckConfig path.
                    isXMPP = false;
                }
                DoCheckConfig(checkConfig, isXMPP);
            }
            catch (Exception e)
            {
                if (this.logger.IsErrorEnabled)
                {
                    this.logger.Error("Exception caught in ExecuteCheckConfig: ", e);
                }
            }
            finally
            {
                if (this.logger.IsWarnEnabled)
                {
                    this.logger.Warn("ExecuteCheckConfig - end");
                }
            }
        }

        /*
         * This method tells the CheckConfigAdapter to initiate a CheckConfig (no actual web request is made).
         * 
         * This is normally called by Controller when it has scheduled a CheckConfig job.
		 */
        public void CheckConfig(Notification notification)
        {
            if (this.logger.IsWarnEnabled)
            {
                this.logger.Warn("CheckConfig - begin");
            }
            // Only queues work and returns; the slot layout { null, false } makes the worker call
            // ServerProxy.CheckConfig and report isXMPP as false. The notification is handed to
            // the worker's Enqueue along with the task.
            this.workerThread.Enqueue(new Object[] { null, false }, notification);

            if (this.logger.IsWarnEnabled)
            {
                this.logger.Warn("CheckConfig - end");
            }
        }

        /*
         * This method tells the CheckConfigAdapter to initiate a GetConfig (no actual CheckConfig web request is made)
         */
        public void ForceGetConfig(ConfigType configType)
        {
            if (this.logger.IsInfoEnabled)
            {
                this.logger.InfoFormat("ForceGetConfig(\"{0}\") - begin", configType);
            }
            // Raises the event synchronously on the calling thread with just this type and isXMPP
            // false, without reading or updating knownCheckConfigValues, so it fires even when
            // nothing changed on the server.
            if (NewCheckConfigDataReceived != null)
                this.NewCheckConfigDataReceived(new ConfigType[] { configType }, false);
            if (this.logger.IsInfoEnabled)
            {
                this.logger.Info("ForceGetConfig - end");
            }
        }

        /*
         * Event Handler for HttpBindClient.XMPPCheckConfigMessageReceived.
         */
        private void OnXMPPCheckConfigMessageReceived(T_KeyValuePair[] checkConfigData)
        {
            if (this.logger.IsInfoEnabled)
            {
                this.logger.Info("OnXMPPCheckConfigMessageReceived - begin");
            }
            // A null payload is dropped instead of queued, because a queued null would be read as
            // a request to call the server.
            if (checkConfigData != null)
            {
                // Passing the data with isXMPP true lets the worker use it directly, so no
                // ServerProxy.CheckConfig request is made for this trigger.
                workerThread.Enqueue(new Object[] { checkConfigData, true });
            }
            if (this.logger.IsInfoEnabled)
            {
                this.logger.Info("OnXMPPCheckConfigMessageReceived - end");
            }
        }

        /*
         * Event Handler for a message received where the messageId = 1
         * There is a hole in the system where the DMS/DS/CXN can go away in CheckConfig but the agent still considers the connection active.
         * This causes the Agent not to active the FailSafe Config check.
         * I am taking advantage of the fixed point where the Agent always sends a Ping Message and will get a pong response wich is message Id 1
         * The assumption is that we already have a connection so there is no reason to force process a CheckConfig.
         */
        private void OnXMPPUpdateMessageReceived(string xmppMsg)
        {
            // Plain substring test on the raw message text: "<messageid>1</messageid>" matches,
            // while "<messageid>10</messageid>" does not, because the closing tag must follow the
            // 1 directly.
            if (xmppMsg.IndexOf("<messageid>1</messageid>") != -1)
            {
                if (Logger.IsInfoEnabled)
                    Logger.Info("Received a XmppUpdate for IsConfig.  Full message: " + xmppMsg);
                // Null data with isXMPP true makes the worker fetch fresh data from
                // ServerProxy.CheckConfig and report the resulting types as XMPP-triggered.
                workerThread.Enqueue(new Object[] { null, true });
            }
        }

        /*
         * This method calls CheckConfig, if configItems is null and makes the appropriate GetConfig calls.
         * If configItems is non-null, it processes the configItems.
         */
        private void DoCheckConfig(T_KeyValuePair[] configItems, bool isXMPP)
        {
            if (this.logger.IsWarnEnabled)
            {
                this.logger.Info("DoCheckConfig - begin");
            }
            // Null means the trigger supplied no data, so this run must fetch it from the server
            // first.
            if (configItems == null)
            {
                if (this.logger.IsDebugEnabled)
                {
                    this.logger.Debug("Must call ServerProxy.CheckConfig because configItems is null.");
                }
                configItems = ServerProxy.Instance.CheckConfig();
                // A null result ends this run; nothing is raised and knownCheckConfigValues keeps
                // its old values, so the next check compares against them.
                if (configItems == null)
                {
                    if (this.logger.IsErrorEnabled)
                    {
                        this.logger.Error("configItems (the result of ServerProxy.CheckConfig) is null... aborting this config check.");
                    }
                    return;
                }
                if (this.logger.IsDebugEnabled)
                {
                    this.logger.Debug("CheckConfig results:");
                    foreach (T_KeyValuePair kvp in configItems)
                    {
                        this.logger.DebugFormat("  {0}: {1}", kvp.Key, kvp.Value);
                    }
                }
            }
            else
            {
                if (this.logger.IsDebugEnabled)
                {
                    this.logger.Debug("No need to call ServerProxy.CheckConfig because configItems is not null.");
                }
            }
            // Always true at this point, because a null fetch has already returned above.
            if (configItems != null)
            {
                DealWithCheckConfigData(configItems, isXMPP);
            }
            if (this.logger.IsWarnEnabled)
            {
                this.logger.Info("DoCheckConfig - end");
            }
        }

        /*
         * Remove redundancy in the check config data.
         * 
         * This method is separated from DoCheckConfig in part becaues it is more testable this way.
         */
        private void DealWithCheckConfigData(IEnumerable<T_KeyValuePair> checkConfigData, bool isXMPP)
        {
            if (this.logger.IsWarnEnabled)
            {
                this.logger.Info("DealWithCheckConfigData - begin");
            }
            try
            {
                #region Remove redundancy (by ensuring uniqueness of the ConfigTypes, and that we have the highest value for each)
                // Example with the items of TestRemovingDuplicateCheckConfigData: ScanModule "12",
                // AV1Protection "22", ScanModule "11", DiscoveryJob "33" leave ScanModule=12,
                // AV1Protection=22, DiscoveryJob=33 here; 11 is dropped because it is lower than
                // 12.
                Dictionary<ConfigType, long> newCheckConfigValues = new Dictionary<ConfigType, long>();

                foreach (T_KeyValuePair kvp in checkConfigData)
                {
                    ConfigType configType;
                    try
                    {
                        // Enum.Parse is case-sensitive here, so keys must match ConfigType names
                        // exactly, and a purely numeric key is taken as a member number. A key
                        // naming no member, such as "Repository" in the test harness, throws and
                        // the item is skipped.
                        configType = (ConfigType)Enum.Parse(typeof(ConfigType), kvp.Key);
                    }
                    catch (Exception)
                    {
                        // ServerProxy may return additional ConfigTypes which are new to the Agent.
                        if (this.logger.IsErrorEnabled)
                        {
                            this.logger.ErrorFormat("Unknown ConfigType receieved: {0}", kvp.Key);
                        }
                        continue;
                    }
                    long value;
                    // Values must parse as a long; "whatever" in the test harness fails here and
                    // that item is skipped.
                    if (!long.TryParse(kvp.Value, out value))
                    {
                        if (this.logger.IsErrorEnabled)
                        {
                            this.logger.ErrorFormat("Invalid value for ConfigType {0}: {1}", kvp.Key, kvp.Value);
                        }
                        continue;
                    }
                    // Duplicates keep the highest value, whatever order they arrive in.
                    if (newCheckConfigValues.ContainsKey(configType))
                    {
                        if (value > newCheckConfigValues[configType])
                        {
                            newCheckConfigValues[configType] = value;
                        }
                    }
                    else
                    {
                        newCheckConfigValues.Add(configType, value);
                    }
                }
                #endregion

                // Collects the types whose value differs from the last one seen; this list becomes
                // the event's argument.
                List<ConfigType> newTypesReceived = new List<ConfigType>();
                foreach (KeyValuePair<ConfigType, long> kvp in newCheckConfigValues)
                {
                    if (this.logger.IsWarnEnabled)
                    {
                        this.logger.WarnFormat("Key: {0} - Value: {1}", kvp.Key, kvp.Value);
                    }

                    #region Fix check config 0 timestamp values
                    // We no longer want to ignore values of 0, because it's legitimate! (the server is telling the Agent explicitly
                    // that there is no config data of this type for this Agent.)
                    if (kvp.Key != ConfigType.RemoteSupportManager && kvp.Key != ConfigType.VNC && kvp.Value == 0)
                    {
                        this.logger.WarnFormat("Ignoring Key: {0} because the timestamp value is 0.", kvp.Key);
                    }
                    #endregion

                    #region Special case handling: Delete meta file on subsequent timestamp change
                    // Runs for every GenericFiles value, changed in knownCheckConfigValues or not,
                    // because the comparison below is against the timestamp stored in
                    // ApplianceConfig rather than this class's dictionary.
                    if (kvp.Key == ConfigType.GenericFiles)
                    {
                        //it's just having timestamp 0 on first checkin so process remaining
                        long timestamp = kvp.Value;

                        if (ApplianceConfig.Instance.GenericFilesTimestamp != timestamp)
                        {
                            if (logger.IsInfoEnabled) { logger.InfoFormat("New GenericFiles timestamp received: {0}", timestamp); }
                            // Stored before the delete is attempted, so a later check with the
                            // same value takes the else branch whatever the outcome of the delete
                            // below.
                            ApplianceConfig.Instance.GenericFilesTimestamp = timestamp;
                            // A new timestamp means server has changed the GenericFiles from last check config, in turn need to create new one 
                            // by deleting old GenericFilesMetaFile file
                            try
                            {
                                // An exception from the delete is logged as a warning and the loop
                                // goes on, so the other types are still processed.
                                string fileName = Utility.DeleteSISGenericFilesMetaFile();
                                if (logger.IsInfoEnabled) { logger.InfoFormat("GenericFiles Meta file {0} was deleted successfully", fileName); }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsWarnEnabled) { logger.WarnFormat("Failed to delete GenericFiles Meta file from repository:" + e.Message); }
                            }
                        }
                        else
                        {
                            logger.InfoFormat("New GenericFilesTimestampValue matches ApplianceConfig GenericFilesTimestamp");
                        }
                    }
                    #endregion

                    #region Special case handling: Notify AV1 protection module if timestam changes
                    // Sent on every check that carries AV1Protection, changed or not, as the
                    // decimal string of the merged value, e.g. "22".
                    if (kvp.Key == ConfigType.AV1Protection)
                    {
                        AgentConfigManager.NotifyConfigValue("AV1Timestamp", kvp.Value.ToString());
                    }
                    #endregion

                    #region Pass-along CheckConfig values
                    // Any difference counts, so a value lower than before is reported too.
                    // Example: with ScanModule known as 12, a new 12 is skipped, while 13 or 11 is
                    // added and remembered.
                    if (this.knownCheckConfigValues.ContainsKey(kvp.Key))
                    {
                        if (this.knownCheckConfigValues[kvp.Key] != kvp.Value)
                        {
                            newTypesReceived.Add(kvp.Key);
                            this.knownCheckConfigValues[kvp.Key] = kvp.Value;
                        }
                    }
                    else
                    {
                        // First sighting since the singleton was created, so after startup every
                        // valid type in the first check is reported once.
                        newTypesReceived.Add(kvp.Key);
                        this.knownCheckConfigValues[kvp.Key] = kvp.Value;
                    }
                    #endregion
                }

                if (newTypesReceived.Count > 0)
                {
                    // Appliance is added only when not already present, so it never appears twice
                    // in the array.
                    if (newTypesReceived.Contains(ConfigType.ApplianceConfig) && !newTypesReceived.Contains(ConfigType.Appliance))
                    {
                        // Getting the ApplianceConfig implies that we want to get the Appliance as well.
                        newTypesReceived.Add(ConfigType.Appliance);
                    }

                    // With no subscriber, the changes are still recorded in knownCheckConfigValues
                    // and will not be reported again on later checks.
                    if (NewCheckConfigDataReceived != null)
                    {
                        if (this.logger.IsDebugEnabled)
                        {
                            this.logger.Debug("Raising the NewCheckConfigDataReceived event with the following config types:");
                            foreach (ConfigType configType in newTypesReceived)
                            {
                                if (this.logger.IsDebugEnabled)
                                {
                                    this.logger.Debug(" - " + configType);
                                }
                            }
                        }
                        // An exception from a subscriber lands in the catch below; values stored
                        // before it stay updated.
                        this.NewCheckConfigDataReceived(newTypesReceived.ToArray(), isXMPP);
                    }
                }
            }
            catch (Exception e)
            {
                if (this.logger.IsErrorEnabled)
                {
                    this.logger.ErrorFormat("Caught Exception in DealWithCheckConfigData: {0}", e);
                }
            }

            if (this.logger.IsWarnEnabled)
            {
                this.logger.Info("DealWithCheckConfigData - end");
            }
        }

        public void Dispose()
        {
            if (this.logger.IsWarnEnabled)
            {
                this.logger.Warn("Dispose - begin");
            }
            // Disposal stops the worker thread created in the constructor.
            this.workerThread.Stop();
            if (this.logger.IsWarnEnabled)
            {
                this.logger.Warn("Dispose - end");
            }
        }

        #region Class Test
        /*
         * Works just like the real thing, but is easy to test because it registers a ConsoleLogger,
         * also, CheckConfig messages are simulated instead of being received from the real server (DMS).
         */
        public class Test
        {
            private static void Main(string[] args)
            {
                RunTest(null);

                Console.WriteLine("Done");
                Console.ReadLine();
            }

            /// <summary>
            /// Sends the adapter's and CriticalThreads' output to the console logger, subscribes a
            /// printer, then every four seconds feeds a simulated XMPP check-config list through
            /// the normal worker path.
            /// </summary>
            public static void RunTest(string[] args)
            {
                Instance.Logger = logger;
                CriticalThreads.Instance.Logger = logger;
                CriticalThreads.Instance.Start();

                Instance.NewCheckConfigDataReceived += new NewCheckConfigDataReceivedEventHandler(Instance_NewCheckConfigDataReceived);

                while (true)
                {
                    // Of the three items, only ManagementTask survives parsing, because
                    // "Repository" is not a ConfigType and "whatever" is not a long; its random
                    // value normally differs on each pass, so each event usually lists just
                    // ManagementTask.
                    List<T_KeyValuePair> checkConfigItems = new List<T_KeyValuePair>();

                    T_KeyValuePair repositoryConfig = new T_KeyValuePair();
                    repositoryConfig.Key = "Repository";
                    repositoryConfig.Value = new Random().Next().ToString();

                    T_KeyValuePair scanTask = new T_KeyValuePair();
                    scanTask.Key = "ScanTask";
                    scanTask.Value = "whatever";

                    T_KeyValuePair managementTask = new T_KeyValuePair();
                    managementTask.Key = "ManagementTask";
                    managementTask.Value = new Random().Next().ToString();

                    checkConfigItems.Add(repositoryConfig);
                    checkConfigItems.Add(scanTask);
                    checkConfigItems.Add(managementTask);

                    // Calls the private XMPP handler directly, so the data is queued as a real
                    // message would be and processed with isXMPP true.
                    Instance.OnXMPPCheckConfigMessageReceived(checkConfigItems.ToArray());

                    Thread.Sleep(4000);
                }
            }

            /// <summary>
            /// The static initializer sets this before RunTest first reads it.
            /// </summary>
            private static AgentLog logger = new AgentConsoleLogger(new AgentConsoleILogImplementation());
            
            /// <summary>
            /// Subscribed in RunTest; prints each reported type followed by two blank lines.
            /// </summary>
            private static void Instance_NewCheckConfigDataReceived(ConfigType[] configTypes, bool isXMPP)
            {
                Console.WriteLine("Got some new config types to get the config for:");
                foreach (ConfigType type in configTypes)
                {
                    Console.WriteLine("Next config type: " + type);
                }
                Console.WriteLine();
                Console.WriteLine();
            }

            private static void OnNewCheckConfigDataReceived(ConfigType[] configTypes, bool isXMPP)
            {
                if (logger.IsWarnEnabled) { logger.Warn("OnNewCheckConfigDataReceived - begin"); }

                logger.Debug("Handling the NewCheckConfigDataReceived event with the following config types:");
                foreach (ConfigType configType in configTypes)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug(" - " + configType);
                    }
                }

                if (logger.IsWarnEnabled) { logger.Warn("OnNewCheckConfigDataReceived - end"); }
            }
        }

        /*
         * It ensures out results that duplicate ConfigTypes are properly removed from the check config data.
         */
        private class TestRemovingDuplicateCheckConfigData
        {
            /// <summary>
            /// Calls DealWithCheckConfigData directly on this thread, bypassing the worker; on a
            /// fresh singleton it reports ScanModule, AV1Protection and DiscoveryJob once each and
            /// sends "22" as the AV1Timestamp value.
            /// </summary>
            private static void Main(string[] args)
            {
                List<T_KeyValuePair> checkConfigItems = new List<T_KeyValuePair>();

                T_KeyValuePair scanModuleKvp = new T_KeyValuePair();
                scanModuleKvp.Key = ConfigType.ScanModule.ToString();
                scanModuleKvp.Value = "12";

                T_KeyValuePair av1ProtectionKvp = new T_KeyValuePair();
                av1ProtectionKvp.Key = ConfigType.AV1Protection.ToString();
                av1ProtectionKvp.Value = "22";

                T_KeyValuePair scanModuleKvp2 = new T_KeyValuePair();
                scanModuleKvp2.Key = ConfigType.ScanModule.ToString();
                scanModuleKvp2.Value = "11";

                T_KeyValuePair discoveryJobKvp = new T_KeyValuePair();
                discoveryJobKvp.Key = ConfigType.DiscoveryJob.ToString();
                discoveryJobKvp.Value = "33";

                checkConfigItems.Add(scanModuleKvp);
                checkConfigItems.Add(av1ProtectionKvp);
                checkConfigItems.Add(scanModuleKvp2);
                checkConfigItems.Add(discoveryJobKvp);
                
                CheckConfigAdapter.Instance.DealWithCheckConfigData(checkConfigItems, false);

                Console.WriteLine("Done");
                Console.ReadLine();
            }
        }
        #endregion

        /// <summary>
        /// Member names are the keys recognized in check-config data, so renaming a member changes
        /// which server keys are accepted.
        /// </summary>
        public enum ConfigType
        {
            ApplianceConfig, Appliance, ScanModule, ScanTask, Job, ActionModule, ActionTask, DiscoveryModule, DiscoveryJob,
            RemoteExecutionTask, EndpointSecurity, AV1Protection, ManagementTask, GenericFiles, RemoteSupportManager, VNC,
            WSUSServerConfig, WSUSGroupConfig, WSUSPatchConfig, WSUSPatchApproval, WUA
        }

        /// <summary>
        /// configTypes holds each type at most once; isXMPP is true for the XMPP message and
        /// messageid 1 paths and false for scheduled checks and ForceGetConfig.
        /// </summary>
        public delegate void NewCheckConfigDataReceivedEventHandler(
            ConfigType[] configTypes, bool isXMPP);

        /// <summary>
        /// Returns one "Type = value" line per remembered type, e.g. "ScanModule = 12", in
        /// dictionary enumeration order, or an empty string before any check has been processed.
        /// </summary>
        internal string GetConfigTypeSignatures()
        {
            StringWriter stingWriter = new StringWriter();
            foreach (KeyValuePair<ConfigType, long> kvp in this.knownCheckConfigValues)
            {
                stingWriter.WriteLine("{0} = {1}", kvp.Key, kvp.Value);
            }
            return stingWriter.ToString();
        }

        /// <summary>
        /// Last value reported per type, written only by DealWithCheckConfigData and kept for the
        /// life of the singleton.
        /// </summary>
        private Dictionary<ConfigType, long> knownCheckConfigValues = new Dictionary<ConfigType, long>();
    }


}
