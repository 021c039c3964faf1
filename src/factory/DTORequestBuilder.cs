/*
 * Turns task configuration objects received from the central server into DTORequest objects for
 * the agent's task service. Each public Build method creates a request, sets its implementation
 * class and module, service id and task id, fills a Hashtable of task parameters and hands it over
 * with SetTaskParameters, then sets scheduling through UpdateScheduling or SetSchedules.
 * UpdateScheduling turns a scheduler type plus an interval or cron text into scheduler settings on
 * the request, and it throws on a scheduler type it does not know. BuildRequest, the general path,
 * also checks ids with ValidateTaskParam and applies threshold and self-healing settings through
 * the two private helpers.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework;
using dradaria.agent.framework.taskservice;
using dradaria.agent.framework.util;

namespace dradaria.agent.factory
{
    /// <summary>
    /// Static factory with no instance state; besides the two static fields, the methods read only
    /// their arguments and configuration singletons, so they can be called in any order.
    /// </summary>
    public class DTORequestBuilder
    {
        /// <summary>
        /// Shared log4net-backed logger; call sites test IsDebugEnabled or IsInfoEnabled first so
        /// that formatting and loops run only when that level is on.
        /// </summary>
        private static AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(DTORequestBuilder)));
		/// <summary>
		/// Job name stored as ASSET_DISCO_JOBNAME in the request that BuildAssetDiscoRequestSimple
		/// builds, which has no server-side job of its own.
		/// </summary>
		public static readonly string ASSET_DISCO_JOBNAME_SIMPLE = "Agent Simple Discovery";

        public static DTORequest BuildRequest(T_TaskConfig2 tConfig)
        {
            DTORequest DTORequest = new DTORequest();
            // Reading .Value on the nullable ids throws InvalidOperationException when the server
            // sent none, and this happens before ValidateTaskParam runs.
            int taskId = tConfig.TaskID.Value;
            int serviceId = tConfig.ServiceID.Value;
            string uri = tConfig.TargetURI;
            // Validation runs before anything is put on the request, so a bad id or empty URI
            // stops the build without a partly filled request.
            ValidateTaskParam(taskId, serviceId, uri);

            DTORequest.TaskID = taskId;
            DTORequest.ServiceID = tConfig.ServiceID.Value;
            // Hashtable.Add throws ArgumentException on a duplicate key, so a config parameter
            // whose trimmed key equals SERVICE_ID, TARGET_URI or TASK_ID aborts the build.
            Hashtable parameters = new Hashtable();
            parameters.Add(Keys.SERVICE_ID, serviceId);
            parameters.Add(Keys.TARGET_URI, uri);
            parameters.Add(Keys.TASK_ID, taskId);

            foreach (T_ConfigValue t in tConfig.Parameter)
            {
                // Keys and values are trimmed, so a key sent as " ScanInterval " is stored and
                // looked up as "ScanInterval".
                string key = t.pKey.Trim();
                if (t.pValue != null)
                {
                    string value = t.pValue.Trim();
                    parameters.Add(key, value);

                    if (key.Equals(Keys.DEVICE_UNDER_DOWNTIME, StringComparison.OrdinalIgnoreCase))
                    {
                        // Boolean.Parse accepts only "true" or "false", in any case. Any other
                        // text throws FormatException and the whole build fails.
                        DTORequest.DeviceUnderDownTime = Boolean.Parse(value);
                    }
                }
                else
                {
                    // A null value is logged and skipped, and the build goes on. A later lookup of
                    // that key, such as SCAN_INTERVAL below, then finds nothing.
                    logger.ErrorFormat("T_TaskConfig2 KEY:{0} Value is NULL", key);
                }
            }

            //add IntelAMT password and username
            if (serviceId == 221 || serviceId == 303)
            {
                // These credentials are added after the config loop, so if the server config
                // already holds either key, Add throws here.
                parameters.Add(Keys.INTELAMT_USER, CredentialsConfig.Instance.AMTUserName);
                parameters.Add(Keys.INTERAMT_PASSWORD, CredentialsConfig.Instance.AMTPassword);
            }
            //add keys
            if (serviceId == 303)
            {
                parameters.Add(Keys.AMT_WD_GUID, AMTSupportConfig.Instance.AgentID);
                // "0" is used only when the server config did not supply AMT_LAST_RECORD, so a
                // value sent by the server is kept.
                if (!parameters.ContainsKey(Keys.AMT_LAST_RECORD))
                {
                    parameters.Add(Keys.AMT_LAST_RECORD, "0");
                }
            }

            // The table is handed over here, and the lookups below still read the local Hashtable.
            DTORequest.SetTaskParameters(parameters);
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("Task Parameters for Task ID {0} / Service ID {1}", taskId, serviceId);
                foreach (DictionaryEntry de in parameters)
                {
                    // Only the value under INTERAMT_PASSWORD is masked. Every other value, the AMT
                    // user name included, is logged as it is.
                    logger.DebugFormat("  {0}: {1}", de.Key, Keys.INTERAMT_PASSWORD.Equals(de.Key) ? "******" : de.Value);
                }
                logger.Debug("");
            }


            // The casts throw InvalidCastException for a non-string value. Values from the config
            // loop are trimmed strings, so they pass.
            String className = (String)parameters[Keys.CLASS_NAME];
            String dllName = (String)parameters[Keys.DLL_NAME];
            String scType = (String)parameters[Keys.SCHEDULER_TYPE];

            // The lookup is all or nothing: if any one of the three is missing, all three come
            // from ServiceToDllMap for this service id, even those the server sent. For example,
            // CLASS_NAME and DLL_NAME sent without SCHEDULER_TYPE means all three come from the
            // map.
            if (className == null || dllName == null || scType == null)
            {
                dllName = ServiceToDllMap.Instance.getFileName(serviceId);
                className = ServiceToDllMap.Instance.getClassName(serviceId);
                scType = ServiceToDllMap.Instance.getSchedulerType(serviceId);
            }
            // SCAN_INTERVAL must be present. A missing key yields null and ToString throws
            // NullReferenceException. The text is read as minutes or as cron text, depending on
            // scType.
            String interval = parameters[Keys.SCAN_INTERVAL].ToString();

            // Passes bFirstTime as true, which UpdateScheduling forwards only to setCronString for
            // the cron-style scheduler types.
            UpdateScheduling(DTORequest, scType, interval, true);

            // Runs after the fallback, so the class and dll names come from the same source as the
            // scheduler type.
            DTORequest.setImplementationClass(className, dllName);

            //Last service state
            if (tConfig.LastState != null)
            {
                // LastState is copied only when the server sent one; otherwise the request keeps
                // its own default.
                DTORequest.LastState = tConfig.LastState.Value;
            }

            //Self healing parms
            if (tConfig.Threshold != null)
            {
                // Each threshold configuration goes through SetThParameters. TaskID is already set
                // by now, so its error message names the right task.
                foreach (T_ThresholdConfiguration t in tConfig.Threshold)
                {
                    SetThParameters(t, ref DTORequest);
                }
            }
            if (tConfig.SelfHealing != null)
            {
                // Pairs are applied in the order sent, so a key repeated later overwrites the
                // property the earlier one set.
                foreach (T_KeyValuePair t in tConfig.SelfHealing)
                {
                    SetSHParameters(t, ref DTORequest);
                }
            }

            return DTORequest;
        }

        /// <summary>
        /// Builds a discovery request from a server asset job, using the fixed discovery module and
        /// service id. It copies the job fields and properties, adds decoded credentials, and
        /// schedules by cron when the job recurs, otherwise once.
        /// </summary>
        public static DTORequest BuildAssetDiscoRequest(T_MMS_AssetJobTask tConfig, string taskId, int applianceID)
        {
            DTORequest DTORequest = new DTORequest();
            DTORequest.setImplementationClass(ModuleInfo.ASSET_LOCAL_DISCO_CLASSNAME, ModuleInfo.ASSET_LOCAL_DISCO_MODULE);
            // int.Parse throws FormatException when the ModuleInfo id or taskId is not plain
            // digits.
            int serviceID = int.Parse(ModuleInfo.ASSET_DISCO_SERVICE_ID);
            DTORequest.TaskID = int.Parse(taskId);
            DTORequest.ServiceID = serviceID;

            Hashtable parameters = new Hashtable();
            parameters.Add(Keys.SERVICE_ID, serviceID);
            // TASK_ID is stored here as the string taskId, while BuildRequest stores an int, so
            // code reading this parameter may see either type.
            parameters.Add(Keys.TASK_ID, taskId);
            parameters.Add(Keys.APPLIANCE_ID, applianceID);
            parameters.Add(Keys.ASSET_DISCO_JOBID, tConfig.AssetJobID);
            parameters.Add(Keys.ASSET_DISCO_JOBNAME, tConfig.JobName);
            parameters.Add(Keys.ASSET_DISCO_IPRANGE, tConfig.IPRange);
            parameters.Add(Keys.ASSET_DISCO_NETMASK, tConfig.Netmask);
            parameters.Add(Keys.ASSET_DISCO_RECURRING, tConfig.Recurring);
            parameters.Add(Keys.ASSET_DISCO_SCANTIME, tConfig.ScanTime);
            parameters.Add(Keys.ASSET_DISCO_PORTS, tConfig.Ports);
            parameters.Add(Keys.ASSET_DISCO_MIBOID, tConfig.MIBOIDs);

            Hashtable hashProperties = new Hashtable();
            // Server properties go into a nested Hashtable. A duplicate key throws, and a null
            // Properties array makes foreach throw NullReferenceException.
            foreach (T_KeyValuePair kv in tConfig.Properties)
            {
                hashProperties.Add(kv.Key, kv.Value);
            }

            // Add credentials
            List<KeyValuePair<string, string>> credentials = new List<KeyValuePair<string, string>>();

            foreach (T_DiscoveryCredentials cred in tConfig.Credentials)
            {
                string username = cred.Username;
                string password = cred.Password;
                try
                {
                    // Each value is Base64-decoded as UTF-8. If the user name decodes and the
                    // password then fails, the decoded user name and the raw password are kept,
                    // because assignments made before the exception stand.
                    username = Utility.Base64DecodeUTF8(username);
                    password = Utility.Base64DecodeUTF8(password);
                }
                catch
                {
                    //do nothing
                }
                // Every credential is added, decoded or not, in the order the server sent them.
                credentials.Add(new KeyValuePair<string, string>(username, password));
            }

            // The list is stored under VMware_CREDENTIALS inside the properties table. A server
            // property with that same key makes Add throw.
            hashProperties.Add(Keys.VMware_CREDENTIALS, credentials);

            parameters.Add(Keys.ASSET_DISCO_PROPERTY, hashProperties);
            // The dump-to-file flag comes from the DiscoveryConfig singleton, not from the job.
            parameters.Add(Keys.ASSET_DISCO_DUMP_TO_FILE, DiscoveryConfig.Instance.DumpResultToFile);

            DTORequest.SetTaskParameters(parameters);

            String scType = Keys.SCHEDULER_RUN_ONCE;
            String interval = "1";
            // Recurring is nullable, and .Value throws InvalidOperationException when the job
            // leaves it unset.
            bool isRecurring = tConfig.Recurring.Value;
            // A recurring job is scheduled as cron with ScanTime as the cron text. Otherwise it
            // runs once, and the run-once branch of UpdateScheduling returns without reading the
            // interval, so "1" has no effect.
            if (isRecurring)
            {
                scType = Keys.SCHEDULER_CRON_BASED;
                interval = tConfig.ScanTime;
            }

            UpdateScheduling(DTORequest, scType, interval, true);

            return DTORequest;
        }

        /// <summary>
        /// Builds a discovery request for the same module with no server job. It runs on a fixed
        /// interval taken from the appliance's logged-in-user scan interval.
        /// </summary>
        public static DTORequest BuildAssetDiscoRequestSimple(string taskId, int applianceID)
        {
			int intervalMinutes = 0;
			intervalMinutes = ApplianceConfig.Instance.CurrentLoggedInUserScanInterval;
			// The interval is clamped to 1–60 minutes: 0 becomes 1, 90 becomes 60, and 15 stays
			// 15.
			if (1 > intervalMinutes) {
				intervalMinutes = 1; 
			}
			if (60 < intervalMinutes) {
				intervalMinutes = 60;
			}
            // UpdateScheduling converts these minutes to seconds, so the upper bound of 60 gives
            // 3600 seconds.
            string interval = intervalMinutes.ToString();

            DTORequest DTORequest = new DTORequest();
            DTORequest.setImplementationClass(ModuleInfo.ASSET_LOCAL_DISCO_CLASSNAME, ModuleInfo.ASSET_LOCAL_DISCO_MODULE);
            int serviceID = int.Parse(ModuleInfo.ASSET_DISCO_SERVICE_ID);
            DTORequest.TaskID = int.Parse(taskId);
            DTORequest.ServiceID = serviceID;
            // BuildAssetDiscoRequestOnce sets "_Once" for the same service id, so this suffix is
            // what tells the two built requests apart.
            DTORequest.setSufStr("_Simple");

            Hashtable parameters = new Hashtable();
            parameters.Add(Keys.SERVICE_ID, serviceID);
            parameters.Add(Keys.TASK_ID, taskId);
            parameters.Add(Keys.APPLIANCE_ID, applianceID);
            // Job id 0 and the fixed name mark this request; no IP range, netmask, ports or
            // credentials are supplied.
            parameters.Add(Keys.ASSET_DISCO_JOBID, 0);
            parameters.Add(Keys.ASSET_DISCO_JOBNAME, ASSET_DISCO_JOBNAME_SIMPLE);
            parameters.Add(Keys.ASSET_DISCO_RECURRING, true);
            // The cron text is only stored as a parameter. The schedule set below is
            // interval-based, so UpdateScheduling never reads this value.
            parameters.Add(Keys.ASSET_DISCO_SCANTIME, "* * * * *");
            Hashtable properties = new Hashtable();
            properties.Add(Keys.LOCAL_ASSET_SCAN_TYPE, false);
            parameters.Add(Keys.ASSET_DISCO_PROPERTY, properties);
            parameters.Add(Keys.ASSET_DISCO_DUMP_TO_FILE, DiscoveryConfig.Instance.DumpResultToFile);
            DTORequest.SetTaskParameters(parameters);

            string scType = Keys.SCHEDULER_INTERVAL_BASED;
           
            // The overload passes bFirstTime as false, which the interval branch does not read
            // anyway.
            UpdateScheduling(DTORequest, scType, interval);
	
            return DTORequest;
        }

        /// <summary>
        /// Same parameter layout as BuildAssetDiscoRequest but with no credentials list and the
        /// "_Once" suffix. It is always scheduled to run once, even though the job's Recurring and
        /// ScanTime are still passed on as parameters.
        /// </summary>
        public static DTORequest BuildAssetDiscoRequestOnce(T_MMS_AssetJobTask tConfig, string taskId, int applianceID)
        {
            DTORequest DTORequest = new DTORequest();
            DTORequest.setImplementationClass(ModuleInfo.ASSET_LOCAL_DISCO_CLASSNAME, ModuleInfo.ASSET_LOCAL_DISCO_MODULE);
            int serviceID = int.Parse(ModuleInfo.ASSET_DISCO_SERVICE_ID);
            DTORequest.TaskID = int.Parse(taskId);
            DTORequest.ServiceID = serviceID;
            DTORequest.setSufStr("_Once");

            Hashtable parameters = new Hashtable();
            parameters.Add(Keys.SERVICE_ID, serviceID);
            parameters.Add(Keys.TASK_ID, taskId);
            parameters.Add(Keys.APPLIANCE_ID, applianceID);
            parameters.Add(Keys.ASSET_DISCO_JOBID, tConfig.AssetJobID);
            parameters.Add(Keys.ASSET_DISCO_JOBNAME, tConfig.JobName);
            parameters.Add(Keys.ASSET_DISCO_IPRANGE, tConfig.IPRange);
            parameters.Add(Keys.ASSET_DISCO_NETMASK, tConfig.Netmask);
            parameters.Add(Keys.ASSET_DISCO_RECURRING, tConfig.Recurring);
            parameters.Add(Keys.ASSET_DISCO_SCANTIME, tConfig.ScanTime);
            parameters.Add(Keys.ASSET_DISCO_PORTS, tConfig.Ports);
            parameters.Add(Keys.ASSET_DISCO_MIBOID, tConfig.MIBOIDs);

            Hashtable hashProperties = new Hashtable();
            foreach (T_KeyValuePair kv in tConfig.Properties)
            {
                hashProperties.Add(kv.Key, kv.Value);
            }

            parameters.Add(Keys.ASSET_DISCO_PROPERTY, hashProperties);
            parameters.Add(Keys.ASSET_DISCO_DUMP_TO_FILE, DiscoveryConfig.Instance.DumpResultToFile);

            DTORequest.SetTaskParameters(parameters);

            String scType = Keys.SCHEDULER_RUN_ONCE;
            String interval = "1";
            bool isRecurring = tConfig.Recurring.Value;

            // Run-once scheduling ignores the interval text, so the job's ScanTime never sets a
            // schedule here.
            UpdateScheduling(DTORequest, scType, interval);

            return DTORequest;
        }
        
        /// <summary>
        /// Builds a one-shot interface discovery request whose parameters are copied field by field
        /// from the interface job.
        /// </summary>
        public static DTORequest BuildInterfaceRequest(T_InterfaceJob tInterfaceJob, string taskId)
        {
            DTORequest DTORequest = new DTORequest();
            DTORequest.setImplementationClass(ModuleInfo.INTERFACE_DISCO_CLASSNAME, ModuleInfo.INTERFACE_DISCO_MODULE);
            int serviceID = int.Parse(ModuleInfo.INTERFACE_DISCO_SERVICE_ID);
            DTORequest.TaskID = int.Parse(taskId);
            DTORequest.ServiceID = serviceID;
            // Before it returns, the run-once branch reads only TaskID, which is already set, for
            // its log line, so the null interval is never parsed.
            UpdateScheduling(DTORequest, Keys.SCHEDULER_RUN_ONCE, null);

            Hashtable parameters = new Hashtable();
            parameters.Add(Keys.SERVICE_ID, serviceID);
            parameters.Add(Keys.TASK_ID, taskId);
            // Fields are copied without trimming or null checks; a Hashtable accepts null values,
            // so empty job fields arrive as null parameters.
            parameters.Add(Keys.Customer_ID, tInterfaceJob.CustomerID);
            parameters.Add(Keys.INTERFACE_JOB_ID, tInterfaceJob.InterfaceJobID);
            parameters.Add(Keys.APPLIANCE_ID, tInterfaceJob.ApplianceID);
            parameters.Add(Keys.INTERFACE_DEVICE_ID, tInterfaceJob.DeviceID);
            parameters.Add(Keys.INTERFACE_DEVICE_URI, tInterfaceJob.DeviceURI);
            parameters.Add(Keys.SNMP_COMMUNITY, tInterfaceJob.Community);
            parameters.Add(Keys.SNMP_PORT, tInterfaceJob.SNMPPort);
            parameters.Add(Keys.SNMP_VERSION, tInterfaceJob.SNMPVersion);
            parameters.Add(Keys.INTERFACE_JOB_STATE, tInterfaceJob.JobState);
            parameters.Add(Keys.INTERFACE_JOB_EXPIRY, tInterfaceJob.JobExpiry);
            parameters.Add(Keys.ASSET_NOTIFY_ON_SUCESS, tInterfaceJob.NotifyOnSuccess);
            parameters.Add(Keys.ASSET_NOTIFY_FAILURE, tInterfaceJob.NotifyOnFailure);
            parameters.Add(Keys.INTERFACE_UNPID, tInterfaceJob.UserNotificationPreferenceID);
            
            DTORequest.SetTaskParameters(parameters);

            return DTORequest;
        }

        /// <summary>
        /// Builds a one-shot discovery request whose parameters are the job's config key/value
        /// pairs plus the service and task ids.
        /// </summary>
        public static DTORequest BuildVeritasDiscoTaskRequest(T_DiscoveryJobConfig tJob, string taskId)
        {
            DTORequest DTORequest = new DTORequest();
            DTORequest.setImplementationClass(ModuleInfo.VERITAS_DISCO_CLASSNAME, ModuleInfo.VERITAS_DISCO_MODULE);
            int serviceID = int.Parse(ModuleInfo.VERITAS_DISCO_SERVICE_ID);
            DTORequest.TaskID = int.Parse(taskId);
            DTORequest.ServiceID = serviceID;

            UpdateScheduling(DTORequest, Keys.SCHEDULER_RUN_ONCE, null);

            // A null Configs array makes the foreach below throw NullReferenceException.
            T_ConfigValue[] targetParams = tJob.Configs;

            Hashtable parameters = new Hashtable();
            parameters.Add(Keys.SERVICE_ID, serviceID);
            parameters.Add(Keys.TASK_ID, taskId);
            foreach (T_ConfigValue t in targetParams)
            {
                // Keys and values are trimmed. A duplicate key, or one equal to SERVICE_ID or
                // TASK_ID, throws. Null values are logged and skipped.
                if (t.pValue != null)
                    parameters.Add(t.pKey.Trim(), t.pValue.Trim());
                else
                    logger.ErrorFormat("T_DiscoveryJobConfig KEY:{0} Value is NULL", t.pKey.Trim());
            }

            DTORequest.SetTaskParameters(parameters);

            return DTORequest;
        }

        /// <summary>
        /// Builds a one-shot action request. Its task id comes from the action's parameters, or
        /// from the action id when there are none.
        /// </summary>
        public static DTORequest BuildActionTaskRequest(T_Action tAction)
        {
            DTORequest DTORequest = new DTORequest();
            // The scheduler is set directly and then again by UpdateScheduling with the same
            // run-once type.
            DTORequest.setScheduler(Keys.SCHEDULER_RUN_ONCE);
            DTORequest.setImplementationClass(ModuleInfo.ACTION_TASK_CLASSNAME, ModuleInfo.ACTION_TASK_MODULE);
            int serviceID = int.Parse(ModuleInfo.ACTION_TASK_SERVICE_ID);

            DTORequest.ServiceID = serviceID;
            UpdateScheduling(DTORequest, Keys.SCHEDULER_RUN_ONCE, null);

            int taskID = -1;
            Hashtable parameters = new Hashtable();
            // The key here is the ACTION_TASK_SERVICE_ID text itself, and its value is the action
            // id as text. A nullable ActionID with no value gives an empty string.
            parameters.Add(ModuleInfo.ACTION_TASK_SERVICE_ID, tAction.ActionID.ToString());
            parameters.Add(Keys.ActionName, tAction.ActionName);
            parameters.Add(Keys.ActionType, tAction.ActionType);
            T_Parameter[] prams = tAction.Parameters;

            foreach (T_Parameter tp in prams)
            {
                // The task id is taken from the first parameter; if that id is -1, the next
                // parameter's id is tried. For example, parameters with task ids 57 and 58 give
                // 57. A null TaskID throws while no id has been chosen yet.
                if (taskID == -1) 
                  taskID = tp.TaskID.Value;
                if (tp.PValue != null)
                {
                    // Parameters with a null value are skipped. A duplicate PKey, or one equal to
                    // ActionName or ActionType, throws.
                    parameters.Add(tp.PKey, tp.PValue.ToString());
                }
            }

            // With no usable parameter task id, the action id is used: action 12 with an empty
            // parameter list gives task id 12.
            if (taskID == -1) taskID = tAction.ActionID.Value;

            // TASK_ID is added last, so a parameter already stored under that key makes this Add
            // throw.
            parameters.Add(Keys.TASK_ID, taskID.ToString());
            DTORequest.TaskID = taskID;
            DTORequest.SetTaskParameters(parameters);

            return DTORequest;
        }

        /// <summary>
        /// Builds a remote execution request: fixed module and service, per-device target configs,
        /// server properties that override earlier keys, optional file list, and schedules taken
        /// from the task.
        /// </summary>
        public static DTORequest BuildRemoteTaskRequest(T_RemoteExecutionTask2 tAction)
        {
            DTORequest request = new DTORequest();
            request.setImplementationClass(ModuleInfo.REMOTE_TASK_CLASSNAME, ModuleInfo.REMOTE_TASK_MODULE);
            int serviceID = int.Parse(ModuleInfo.REMOTE_TASK_SERVICE_ID);
            request.ServiceID = serviceID;
            // RemoteExecutionTaskID must be set, since .Value throws when it is null.
            int taskID = tAction.RemoteExecutionTaskID.Value;
            request.TaskID = taskID;

            Hashtable parameters = new Hashtable();
            parameters.Add(Keys.TASK_ID, taskID.ToString());
            parameters.Add(Keys.UniqueID, taskID.ToString());
            parameters.Add(Keys.RemoteExecutionTaskID, tAction.RemoteExecutionTaskID.ToString());
            parameters.Add(Keys.RemoteExecutionItemName, tAction.RemoteExecutionItemName);
            parameters.Add(Keys.DeviceUriList, tAction.DeviceURIs);
            parameters.Add(Keys.RemoteExecutionItemID, tAction.RemoteExecutionItemID);

            StringBuilder sb = new StringBuilder();
            Dictionary<string, Dictionary<string, string>> targetConfigs =
                new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> configValues = null;
            // Each target gives one set of config values, keyed by its DeviceUri parameter. Every
            // other key of the target goes into that set.
            foreach (T_TargetConfig tTarget in tAction.ExecuteTargets)
            {
                configValues = new Dictionary<string, string>();
                string deviceUri = string.Empty;
                foreach (T_ConfigValue tConfigValue in tTarget.Parameter)
                {
                    // The comparison is ordinal and case-sensitive, so only a key that exactly
                    // equals Keys.DeviceUri counts as the device URI.
                    if (tConfigValue.pKey.Equals(Keys.DeviceUri))
                    {
                        deviceUri = tConfigValue.pValue;
                        sb.AppendFormat("{0};", deviceUri);
                    }
                    else
                    {
                        // A repeated non-URI key within one target throws. Null values are stored
                        // as they are.
                        configValues.Add(tConfigValue.pKey, tConfigValue.pValue);
                    }
                }

                // Targets without a device URI are dropped from targetConfigs. Two targets with
                // the same URI make this Add throw.
                if (!string.IsNullOrEmpty(deviceUri))
                {
                    targetConfigs.Add(deviceUri, configValues);
                }
            }
            // Targets devA and devB give "devA;devB;", with a trailing semicolon after each URI.
            parameters.Add(Keys.TargetIPs, sb.ToString());
            parameters.Add(Keys.TargetConfigs, targetConfigs);

            T_ConfigValue[] prams = tAction.Properties;
            foreach (T_ConfigValue tc in prams)
            {
                if (tc.pValue != null)
                {
                    // In case already exists
                    if (parameters.ContainsKey(tc.pKey))
                    {
                           parameters.Remove(tc.pKey);
                    }
                    // This check only logs; the Status value is stored below like any other
                    // property.
                    if (string.Compare(tc.pKey, "Status", true) == 0 && string.Compare(tc.pValue, "Completed", true) == 0) {
                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("The previous status is 'Completed' so IsFirstScan is set to FALSE");
                        }
                    }
                    parameters.Add(tc.pKey, tc.pValue.ToString());
                }
            }

            T_RemoteExecutionTaskFile[] files = tAction.Files;
            if (files != null)
            {
                // Each server file becomes an ExeFile in the same order. FileLength.Value throws
                // if a length is missing. With no files array, no Files parameter is added.
                ArrayList fileList = new ArrayList(files.Length);
                foreach (T_RemoteExecutionTaskFile file in files)
                {
                    ExeFile exeFile = new ExeFile(file.FileName, file.FileType, file.FileLength.Value, file.FileDigest);
                    fileList.Add(exeFile);
                }
                parameters.Add(Keys.Files, fileList);
            }

            // RemoteExecutionType can come only from Properties. The match is exact and
            // case-sensitive, and a missing key casts to null, so the test is false.
            if ("PowerControl".Equals((string)parameters["RemoteExecutionType"])
                || "BulkPowerControl".Equals((string)parameters["RemoteExecutionType"]))
            {
                // Add throws if Properties already carried either credential key.
                parameters.Add(Keys.INTELAMT_USER, CredentialsConfig.Instance.AMTUserName);
                parameters.Add(Keys.INTERAMT_PASSWORD, CredentialsConfig.Instance.AMTPassword);
            }

            if (parameters.Contains(Keys.REMOTE_SCHEDULE))
            {
                String str = parameters[Keys.REMOTE_SCHEDULE].ToString();
            }


            // Schedules are applied first so that GetSchdulerType reports them. The indexer then
            // sets SCHEDULER_TYPE without throwing on an existing key, before the table is handed
            // over.
            request.SetSchedules(tAction.Schedules);
            parameters[Keys.SCHEDULER_TYPE] = request.GetSchdulerType();
            request.SetTaskParameters(parameters);

            return request;
        }

        /// <summary>
        /// Builds a management task request for one of three task types, each with its own module.
        /// All three share one service id and a fixed RemoteExecutionType, and the scheduler type
        /// and schedule come from properties or the run-once defaults.
        /// </summary>
        public static DTORequest BuildManagementTaskRequest(T_ManagementTask managementTask)
        {
            DTORequest request = new DTORequest();
            Hashtable parameters = new Hashtable();
            // These defaults remain when no SCHEDULER_TYPE or REMOTE_SCHEDULE property is found;
            // the quarantine branch always keeps them.
            string schdulerType = Keys.SCHEDULER_RUN_ONCE;
            string s_Schedule = "2";
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("managementTask.TaskType = {0}", managementTask.TaskType);
            }

            if (logger.IsInfoEnabled)
            {
                logger.Info("BuildManagementTaskRequest-Start");
            }

            // TaskType is matched case-insensitively. A null TaskType throws
            // NullReferenceException here.
            if (managementTask.TaskType.Equals("QuarantineManagement", StringComparison.OrdinalIgnoreCase))
            {
                // The object must really be the quarantine subtype. Otherwise the as-cast yields
                // null and the build throws.
                T_AV1QuarantineManagementTask quarantineManagementTask = managementTask as T_AV1QuarantineManagementTask;
                if (quarantineManagementTask != null)
                {
                    request.setImplementationClass(ModuleInfo.ENDPOINT_SECURITY_AV1_QUARANTINE_MANAGEMENT_TASK_CLASSNAME, ModuleInfo.ENDPOINT_SECURITY_AV1_QUARANTINE_MANAGEMENT_TASK_MODULE);
                    parameters.Add("QuarantineItems", quarantineManagementTask.QuarantinedItems);
                    parameters.Add("Status", "Pending");
                    foreach (T_ConfigValue configValue in managementTask.Properties)
                    {
                        // The key is matched case-insensitively but stored under the Keys
                        // constant. A second matching property throws on Add.
                        if (string.Compare(configValue.pKey, Keys.AV1_QUARANTINE_ITEM_TYPE, true) == 0 && configValue.pValue != null)
                        {
                            parameters.Add(Keys.AV1_QUARANTINE_ITEM_TYPE, configValue.pValue);
                        }
                    }
                }
                else
                {
                    throw new Exception("Incompatible TaskType / T_ManagementTask object type.");
                }
            }
            else if (managementTask.TaskType.Equals("EndpointSecurityScan", StringComparison.OrdinalIgnoreCase))
            {
                request.setImplementationClass(ModuleInfo.ENDPOINT_SECURITY_AV1_SCAN_MANAGEMENT_TASK_CLASSNAME, ModuleInfo.ENDPOINT_SECURITY_AV1_SCAN_MANAGEMENT_TASK_MODULE);
                // The whole Properties array is stored as ScanItems, and the loop below also
                // copies selected entries out as separate parameters.
                parameters.Add("ScanItems", managementTask.Properties);
                foreach (T_ConfigValue configValue in managementTask.Properties)
                {
                    // SCHEDULER_TYPE and REMOTE_SCHEDULE match with ==, which is ordinal and
                    // case-sensitive, while Status is matched ignoring case. A repeated key throws
                    // on Add.
                    if (configValue.pKey == Keys.SCHEDULER_TYPE && configValue.pValue != null)
                    {
                        parameters.Add(configValue.pKey, configValue.pValue.ToString());
                        schdulerType = configValue.pValue.ToString();
                    }
                    if (configValue.pKey == Keys.REMOTE_SCHEDULE && configValue.pValue != null)
                    {
                        parameters.Add(configValue.pKey, configValue.pValue.ToString());
                        s_Schedule = configValue.pValue.ToString();
                    }
                    //Set last scan status
                    if (String.Compare(configValue.pKey, "Status", true) == 0 && configValue.pValue != null)
                    {
                        // The status value is stored for the module; the Completed check below
                        // only writes a log line.
                        parameters.Add(configValue.pKey, configValue.pValue.ToString());
                        if (String.Compare(configValue.pValue, "Completed", true) == 0)
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.Info("The previous status is 'Completed' so IsFirstScan is set to FALSE");
                            }
                        }
                    }
                }
            }
            else if (managementTask.TaskType.Equals("WSUSServerCleanUp", StringComparison.OrdinalIgnoreCase))
            {
                // The WSUS branch reads the same scheduling and status properties as the scan
                // branch, plus five cleanup switches.
                request.setImplementationClass(ModuleInfo.WSUS_CLEANUP_MANAGEMENT_TASK_CLASSNAME, ModuleInfo.WSUS_CLEANUP_MANAGEMENT_TASK_MODULE);
                foreach (T_ConfigValue configValue in managementTask.Properties)
                {
                    if (configValue.pKey == Keys.SCHEDULER_TYPE && configValue.pValue != null)
                    {
                        parameters.Add(configValue.pKey, configValue.pValue.ToString());
                        schdulerType = configValue.pValue.ToString();
                    }
                    if (configValue.pKey == Keys.REMOTE_SCHEDULE && configValue.pValue != null)
                    {
                        parameters.Add(configValue.pKey, configValue.pValue.ToString());
                        s_Schedule = configValue.pValue.ToString();
                    }

                    // Each cleanup switch is matched ignoring case, stored under the key as sent,
                    // and kept as text, not parsed.
                    if (String.Compare(configValue.pKey, "cleanupUnneededContentFiles", true) == 0 &&
                                configValue.pValue != null)
                    {
                        parameters.Add(configValue.pKey, configValue.pValue.ToString());
                    }

                    if (String.Compare(configValue.pKey, "cleanupObsoleteComputers", true) == 0 &&
                                configValue.pValue != null)
                    {
                        parameters.Add(configValue.pKey, configValue.pValue.ToString());
                    }

                    if (String.Compare(configValue.pKey, "declineExpiredUpdates", true) == 0 &&
                                configValue.pValue != null)
                    {
                        parameters.Add(configValue.pKey, configValue.pValue.ToString());
                    }

                    if (String.Compare(configValue.pKey, "declineSupersededUpdates", true) == 0 &&
                                configValue.pValue != null)
                    {
                        parameters.Add(configValue.pKey, configValue.pValue.ToString());
                    }

                    if (String.Compare(configValue.pKey, "cleanupObsoleteUpdates", true) == 0 &&
                                configValue.pValue != null)
                    {
                        parameters.Add(configValue.pKey, configValue.pValue.ToString());
                    }

                    //Set last scan status
                    if (String.Compare(configValue.pKey, "Status", true) == 0 && configValue.pValue != null)
                    {
                        parameters.Add(configValue.pKey, configValue.pValue.ToString());
                        if (String.Compare(configValue.pValue, "Completed", true) == 0)
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.Info("The previous status is 'Completed' so IsFirstScan is set to FALSE");
                            }
                        }
                    }
                }
            }
            else
            {
                // An unknown type throws before any id is set on the request.
                throw new Exception("Unknown T_ManagementTask.TaskType: " + managementTask.TaskType);
            }

            // Every management task type uses the same endpoint-security service id, whatever
            // module was chosen above.
            int serviceID = int.Parse(ModuleInfo.ENDPOINT_SECURITY_TASK_SERVICE_ID);
            request.ServiceID = serviceID;
            int taskID = managementTask.TaskID.Value;
            request.TaskID = taskID;
            parameters.Add(Keys.TASK_ID, taskID.ToString());
            parameters.Add(Keys.UniqueID, taskID.ToString());
            parameters.Add(Keys.RemoteExecutionTaskID, managementTask.TaskID.ToString());
            // RemoteExecutionType is fixed to "ManagementTask" here, unlike
            // BuildRemoteTaskRequest, where it comes from server properties.
            parameters.Add("RemoteExecutionType", "ManagementTask");
            request.SetTaskParameters(parameters);
            // Uses the values found above: an EndpointSecurityScan with no scheduler properties
            // gets SCHEDULER_RUN_ONCE and "2".
            request.SetSchedules(schdulerType, s_Schedule);

            if (logger.IsInfoEnabled)
            {
                logger.Info("BuildManagementTaskRequest-End");
            }
            return request;
        }

        /// <summary>
        /// Builds the upgrade request with a fixed task id that re-runs every ten minutes. It
        /// carries the given file list as a parameter.
        /// </summary>
        public static DTORequest BuildUpgradeTaskRequest(string[] FileList)
        {
            DTORequest request = new DTORequest();
            request.setScheduler(Keys.SCHEDULER_RUN_ONCE);
            request.setImplementationClass(ModuleInfo.UPGRADE_TASK_CLASSNAME, ModuleInfo.UPGRADE_TASK_MODULE);
            int serviceID = int.Parse(ModuleInfo.UPGRADE_TASK_SERVICE_ID);
            // Every upgrade request gets this same fixed task id.
            int taskID = 203;
            request.ServiceID = serviceID;
            request.TaskID = taskID;

            Hashtable parameters = new Hashtable();
            // SERVICE_ID is stored here as the ModuleInfo string, while most builders store an
            // int.
            parameters.Add(Keys.SERVICE_ID, ModuleInfo.UPGRADE_TASK_SERVICE_ID);
            parameters.Add(Keys.TASK_ID, taskID);
            parameters.Add("FileList", FileList);
            request.SetTaskParameters(parameters);

            // This replaces the run-once scheduler set earlier with interval-based scheduling:
            // "10" minutes becomes 600 seconds.
            UpdateScheduling(request, Keys.SCHEDULER_INTERVAL_BASED, "10");

            // Sets the same class and module values as the first setImplementationClass call.
            request.setImplementationClass(ModuleInfo.UPGRADE_TASK_CLASSNAME, ModuleInfo.UPGRADE_TASK_MODULE);

            return request;
        }

        /// <summary>
        /// Applies a scheduler type to a request. Interval-based types take interval as minutes,
        /// cron-style types take it as cron text, and run-once ignores it. Any other type throws.
        /// </summary>
        public static void UpdateScheduling(DTORequest request, String schedulerType, String interval, bool bFirstTime)
        {
            // The message is always built but written only at debug level; a null interval is
            // formatted as empty text.
            String msg = String.Format("Update Scheduling for task {0}. SchedulerType = {1}, Interval = {2}.", request.TaskID, schedulerType, interval);
            if (logger.IsDebugEnabled)
            {
                logger.Debug(msg);
            }

            request.setScheduler(schedulerType);
            if (Keys.SCHEDULER_INTERVAL_BASED.Equals(schedulerType))
            {
                // double.Parse uses the current culture and throws on null or non-numeric text, so
                // interval-based callers must pass minutes, for example "10" → 600 seconds.
                double time = double.Parse(interval);
                request.setScanInterval(time * 60); //Set to seconds.
                // The same number of seconds goes to both setScanInterval and ActualScanInterval.
                request.ActualScanInterval = time * 60; //Set to seconds.
            }
            else if (Keys.SCHEDULER_RUN_ONCE_LATER.Equals(schedulerType) ||
                Keys.SCHEDULER_RECURRING.Equals(schedulerType) ||
                Keys.SCHEDULER_CRON_BASED.Equals(schedulerType))
            {
                // Run-once-later, recurring and cron types pass the text through unchanged,
                // together with bFirstTime.
                request.setCronString(interval, bFirstTime);
            }
            else if (Keys.SCHEDULER_RUN_ONCE.Equals(schedulerType))
            {
                // Run-once only sets the scheduler type, which is why callers may pass a null
                // interval.
                return;
            }
            else
            {
                // Any other value, including null, ends here, because a Keys constant's Equals
                // returns false for null.
                throw new Exception("Failed to detect scheduler type for task: " + request.TaskID);
            }
        }

        /// <summary>
        /// Convenience overload that passes bFirstTime as false, for every caller except
        /// BuildRequest and BuildAssetDiscoRequest.
        /// </summary>
        public static void UpdateScheduling(DTORequest request, String schedulerType, String interval)
        {
            UpdateScheduling(request, schedulerType, interval, false);
        }

        /// <summary>
        /// Rejects ids below 1 and an empty URI, each with its own message. The task id check is
        /// skipped for service id 200.
        /// </summary>
        public static void ValidateTaskParam(int taskId, int serviceId, string uri)
        {
            // For example, task 0 with service 200 passes this check, while task 0 with service
            // 201 throws.
            if (taskId < 1 && serviceId != 200)
            {
                throw new Exception("Invalid task id passed from central server: " + taskId);
            }
            if (serviceId < 1)
            {
                throw new Exception("Invalid service id passed from central server for task: " + taskId);
            }

            if (uri == null || uri.Length == 0)
            {
                throw new Exception("Invalid TargetURI passed from central server for task: " + taskId);
            }
        }

        /// <summary>
        /// Maps one self-healing key/value pair onto the matching request property. Unknown keys
        /// are ignored, and any exception comes back as a single generic one that names the task.
        /// </summary>
        private static void SetSHParameters(T_KeyValuePair tConfig, ref DTORequest dtoRequest)
        {
            try
            {
                // Keys are lowercased, so matching ignores case. A null key throws
                // NullReferenceException, which the catch rewraps.
                switch (tConfig.Key.ToLower())
                {
                    case "retrymonitoringintervalbeforeselfheal":
                        {
                            dtoRequest.PreRetryInterval = 0;
                            double PRE_RETRY_INTERVAL = 0;
                            // Numeric keys share one pattern: empty or unparseable text gives 0,
                            // because TryParse sets its out value to 0 on failure. For example,
                            // "abc" → 0.
                            if (!String.IsNullOrEmpty(tConfig.Value))
                                double.TryParse(tConfig.Value, out PRE_RETRY_INTERVAL);
                            dtoRequest.PreRetryInterval = PRE_RETRY_INTERVAL;
                            break;
                        }
                    case "retrymonitoringcountbeforeselfheal":
                        {
                            int MAX_PRE_RETRIES = 0;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                                int.TryParse(tConfig.Value, out MAX_PRE_RETRIES);
                            dtoRequest.MaxPreRetries = MAX_PRE_RETRIES;
                            break;
                        }
                    case "executeselfheal":
                        {
                            bool value = false;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                                bool.TryParse(tConfig.Value, out value);
                            dtoRequest.SHenabled = value;
                            break;
                        }
                    case "selfhealingtype":
                        // A null value throws here when it is lowercased, and the build fails
                        // through the catch below.
                        dtoRequest.SHType = tConfig.Value.ToLower();
                        break;
                    case "selectedservice":
                        dtoRequest.SHServiceName = tConfig.Value;
                        break;
                    case "commandlineparameters":
                        dtoRequest.SHCommandLine = tConfig.Value;
                        break;
                    case "waitintervalafterselfheal":
                        {
                            int pauseTime = 0;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                                int.TryParse(tConfig.Value, out pauseTime);
                            dtoRequest.PauseAfterSH = pauseTime;
                            break;
                        }
                    case "retrymonitoringcountafterselfheal":
                        {
                            int MAX_POST_RETRIES = 0;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                                int.TryParse(tConfig.Value, out MAX_POST_RETRIES);
                            dtoRequest.MaxPostRetries = MAX_POST_RETRIES;
                            break;
                        }
                    case "retrymonitoringintervalafterselfheal":
                        {
                            double POST_RETRY_INTERVAL = 0;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                                double.TryParse(tConfig.Value, out POST_RETRY_INTERVAL);
                            dtoRequest.PostRetryInterval = POST_RETRY_INTERVAL;
                            break;
                        }
                    case "selectedstatuses":
                        {
                            // The split does not trim, so "a, b" gives "a" and " b", and empty
                            // text gives an empty array.
                            if (String.IsNullOrEmpty(tConfig.Value))
                                dtoRequest.SHTargetStates = new string[] { };
                            else
                                dtoRequest.SHTargetStates = tConfig.Value.Split(new char[] { ',' });
                            break;
                        }
                    case "maxnumberofretriesperinterval":
                        {
                            int SH_MAX_COUNT = 0;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                                int.TryParse(tConfig.Value, out SH_MAX_COUNT);
                            dtoRequest.SHMaxCount = SH_MAX_COUNT;
                            break;
                        }
                    case "selectedinterval":
                        {
                            double SH_MAX_COUNT_INTERVAL = 0;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                                double.TryParse(tConfig.Value, out SH_MAX_COUNT_INTERVAL);
                            dtoRequest.SHMaxCountInterval = SH_MAX_COUNT_INTERVAL;
                            break;
                        }
                    case "retrymonitoringbeforeselfheal":
                        {
                            bool value = false;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                                bool.TryParse(tConfig.Value, out value);
                            dtoRequest.PreRetryEnabled = value;
                            break;
                        }
                    case "selectedscript":
                        dtoRequest.SHSelectedScript = tConfig.Value;
                        break;
                    case "scriptfiledigest":
                        dtoRequest.ScriptFileDigest = tConfig.Value;
                        break;
                }
            }
            catch (Exception)
            {
                // The original exception is replaced, so callers see only this message with the
                // TaskID, not the underlying cause.
                throw new Exception("Invalid Selfheal parameters passed from central server for task: " + dtoRequest.TaskID);
            }
        }

        /// <summary>
        /// Copies one threshold configuration, with its list of low/high/state bands, into the
        /// request under its scan detail name. Any failure is rethrown as a single generic
        /// exception.
        /// </summary>
        private static void SetThParameters(T_ThresholdConfiguration ThConfig, ref DTORequest dtoRequest)
        {
            try
            {
                Selfhealing.ThresholdParams thparam = new Selfhealing.ThresholdParams();
                // The nullable fields here and State below throw when unset, and the catch turns
                // that into the threshold error.
                thparam.Monitoringtypeon = ThConfig.MonitoringTypeOn.Value;
                thparam.Processforstate = ThConfig.ProcessForState.Value;
                thparam.ScanDetail_Name = ThConfig.ScanDetailName;
                List<Selfhealing.Threshold> Listt = new List<Selfhealing.Threshold>();

                foreach (T_ThresholdBasicConfiguration bc in ThConfig.Thresholds)
                {
                    Selfhealing.Threshold t = new Selfhealing.Threshold();
                    t.valueHigh = Utility.LocalizedDecimalTryParse(bc.ValueHigh);
                    t.valueLow = Utility.LocalizedDecimalTryParse(bc.ValueLow);
                    t.state = bc.State.Value;
                    Listt.Add(t);
                }
                thparam.ThresholdValues = Listt;

                // The configuration is stored under ScanDetailName, so each named scan detail gets
                // its own threshold parameters.
                dtoRequest.setThresholdParam(ThConfig.ScanDetailName, thparam);
            }
            catch (Exception)
            {
                throw new Exception("Invalid Threshold parameters passed from central server for task: " + dtoRequest.TaskID);
            }
        }
    }
}
