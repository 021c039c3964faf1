/*
 * Holds two kinds of string constants: scheduler type names, which
 * DTO_Request_Schedule.SchedulerType carries and QSchedulerUtil.BuildTrigger compares, and task
 * parameter keys. Because they are const, the compiler copies each value into every assembly that
 * uses it, so a module DLL built against an older value keeps that value until it is rebuilt.
 * Nothing checks that two constants hold different strings; a duplicate value would make two names
 * read the same parameter.
 */
namespace dradaria.agent.framework
{
    /// <summary>
    /// The names of task parameters (the keys of a DTORequest's parameter table, as the server sends
    /// them in T_ConfigValue.pKey) and the scheduler types.
    /// </summary>
    public static class Keys
    {
        /// <summary>
        /// BuildTrigger matches the scheduler type with string Equals, which is exact and
        /// case-sensitive. With this type the Schedule is seconds of delay: "30" starts the single
        /// run 30 seconds after the trigger is built, and a non-numeric Schedule makes double.Parse
        /// throw, which AddTask2QSchedule logs before returning false.
        /// </summary>
        public const string SCHEDULER_RUN_ONCE = "OnceNow";
        /// <summary>
        /// BuildTrigger has no branch for this value, so a schedule of this type is read there as a
        /// cron expression.
        /// </summary>
        public const string SCHEDULER_RUN_ONCE_LATER = "OnceLater";
        /// <summary>
        /// Here the Schedule is minutes: "15" starts at once and repeats every 15 minutes forever,
        /// and "0.5" gives 30 seconds.
        /// </summary>
        public const string SCHEDULER_INTERVAL_BASED = "Interval";
        /// <summary>
        /// Cron-based schedules reach the last branch of BuildTrigger, where WithCronSchedule
        /// parses the Schedule and throws on an invalid expression.
        /// </summary>
        public const string SCHEDULER_CRON_BASED = "Cron";
        /// <summary>
        /// Like OnceLater, this value falls to the cron branch of BuildTrigger.
        /// </summary>
        public const string SCHEDULER_RECURRING = "Recurring";

        /// <summary>
        /// From here on each constant's value is spelled exactly like its name, mixed case
        /// included. Renaming a constant leaves the key unchanged, while editing its string changes
        /// which parameter it names. The list is kept in ordinal order, uppercase before lowercase,
        /// which is why ActionName follows AV1_QUARANTINE_ITEM_TYPE.
        /// </summary>
        public const string AMT_LAST_RECORD = "AMT_LAST_RECORD";
        public const string AMT_WD_GUID = "AMT_WD_GUID";
        public const string APPLIANCE_ID = "APPLIANCE_ID";
        public const string ASSET_DISCO_DUMP_TO_FILE = "ASSET_DISCO_DUMP_TO_FILE";
        public const string ASSET_DISCO_IPRANGE = "ASSET_DISCO_IPRANGE";
        public const string ASSET_DISCO_JOBID = "ASSET_DISCO_JOBID";
        public const string ASSET_DISCO_JOBNAME = "ASSET_DISCO_JOBNAME";
        public const string ASSET_DISCO_MIBOID = "ASSET_DISCO_MIBOID";
        public const string ASSET_DISCO_NETMASK = "ASSET_DISCO_NETMASK";
        public const string ASSET_DISCO_PORTS = "ASSET_DISCO_PORTS";
        public const string ASSET_DISCO_PROPERTY = "ASSET_DISCO_PROPERTY";
        public const string ASSET_DISCO_RECURRING = "ASSET_DISCO_RECURRING";
        public const string ASSET_DISCO_SCANTIME = "ASSET_DISCO_SCANTIME";
        public const string ASSET_NOTIFY_FAILURE = "ASSET_NOTIFY_FAILURE";
        public const string ASSET_NOTIFY_ON_SUCESS = "ASSET_NOTIFY_ON_SUCESS";
        public const string AV1_QUARANTINE_ITEM_TYPE = "AV1_QUARANTINE_ITEM_TYPE";
        public const string ActionName = "ActionName";
        public const string ActionType = "ActionType";
        public const string CLASS_NAME = "CLASS_NAME";
        public const string CONTENT_REGEX = "CONTENT_REGEX";
        public const string Customer_ID = "Customer_ID";
        public const string DEFAULT_TTL = "DEFAULT_TTL";
        public const string DEVICE_UNDER_DOWNTIME = "DEVICE_UNDER_DOWNTIME";
        public const string DLL_NAME = "DLL_NAME";
        public const string DeviceUri = "DeviceUri";
        public const string DeviceUriList = "DeviceUriList";
        public const string Files = "Files";
        public const string GenericTCP_Prefix = "GenericTCP_Prefix";
        public const string HTTP_URL = "HTTP_URL";
        public const string INTELAMT_USER = "INTELAMT_USER";
        public const string INTERAMT_NORMALRES = "INTERAMT_NORMALRES";
        public const string INTERAMT_PASSWORD = "INTERAMT_PASSWORD";
        public const string INTERFACE_DEVICE_ID = "INTERFACE_DEVICE_ID";
        public const string INTERFACE_DEVICE_URI = "INTERFACE_DEVICE_URI";
        public const string INTERFACE_JOB_EXPIRY = "INTERFACE_JOB_EXPIRY";
        public const string INTERFACE_JOB_ID = "INTERFACE_JOB_ID";
        public const string INTERFACE_JOB_STATE = "INTERFACE_JOB_STATE";
        public const string INTERFACE_UNPID = "INTERFACE_UNPID";
        public const string INTERVAL = "INTERVAL";
        public const string LOCAL_ASSET_SCAN_TYPE = "LOCAL_ASSET_SCAN_TYPE";
        public const string NORMAL_RESPONSECODE = "NORMAL_RESPONSECODE";
        /// <summary>
        /// The ODBC_ keys and the VERITAS_ODBC_ keys below are different strings, so a value stored
        /// under one is not stored under the other. ODBC_DatabaseInstance, ODBC_DatabaseQuery and
        /// ODBC_TimeOut have no VERITAS_ODBC_ counterpart here.
        /// </summary>
        public const string ODBC_DatabaseDriver = "ODBC_DatabaseDriver";
        public const string ODBC_DatabaseInstance = "ODBC_DatabaseInstance";
        public const string ODBC_DatabaseName = "ODBC_DatabaseName";
        public const string ODBC_DatabasePassword = "ODBC_DatabasePassword";
        public const string ODBC_DatabasePort = "ODBC_DatabasePort";
        public const string ODBC_DatabaseQuery = "ODBC_DatabaseQuery";
        public const string ODBC_DatabaseUsername = "ODBC_DatabaseUsername";
        public const string ODBC_TimeOut = "ODBC_TimeOut";
        public const string PACKET_NUMBER = "PACKET_NUMBER";
        public const string PACKET_SIZE = "PACKET_SIZE";
        /// <summary>
        /// PORT and SNMP_PORT are separate keys; a request carrying only one leaves the other
        /// absent.
        /// </summary>
        public const string PORT = "PORT";
        public const string Q_REMOTEEXECUTION_TASK = "Q_REMOTEEXECUTION_TASK";
        public const string REMOTE_SCHEDULE = "REMOTE_SCHEDULE";
        public const string RemoteExecutionItemID = "RemoteExecutionItemID";
        public const string RemoteExecutionItemName = "RemoteExecutionItemName";
        public const string RemoteExecutionTaskID = "RemoteExecutionTaskID";
        public const string SCAN_INTERVAL = "SCAN_INTERVAL";
        /// <summary>
        /// This parameter key is the string "SCHEDULER_TYPE", not one of the scheduler type values
        /// above such as "OnceNow".
        /// </summary>
        public const string SCHEDULER_TYPE = "SCHEDULER_TYPE";
        public const string SEND_CMD_STRING = "SEND_CMD_STRING";
        public const string SERVICE_ID = "SERVICE_ID";
        public const string SNMP_COMMUNITY = "SNMP_COMMUNITY";
        public const string SNMP_PORT = "SNMP_PORT";
        public const string SNMP_RETRY = "SNMP_RETRY";
        public const string SNMP_TIMEOUT = "SNMP_TIMEOUT";
        public const string SNMP_VERSION = "SNMP_VERSION";
        public const string Service_Prefix = "Service_Prefix";
        public const string TARGET_FQDN = "TARGET_FQDN";
        public const string TARGET_URI = "TARGET_URI";
        public const string TASK_ID = "TASK_ID";
        public const string TIMEOUT_VAL = "TIMEOUT_VAL";
        public const string TargetConfigs = "TargetConfigs";
        public const string TargetIPs = "TargetIPs";
        public const string UniqueID = "UniqueID";
        public const string VALIDATING_STRING = "VALIDATING_STRING";
        public const string VERITAS_DIRECTORY = "VERITAS_DIRECTORY";
        public const string VERITAS_JobStatusListFailed = "VERITAS_JobStatusListFailed";
        public const string VERITAS_JobStatusListWarning = "VERITAS_JobStatusListWarning";
        public const string VERITAS_ODBC_DatabaseDriver = "VERITAS_ODBC_DatabaseDriver";
        public const string VERITAS_ODBC_DatabaseName = "VERITAS_ODBC_DatabaseName";
        public const string VERITAS_ODBC_DatabasePassword = "VERITAS_ODBC_DatabasePassword";
        public const string VERITAS_ODBC_DatabasePort = "VERITAS_ODBC_DatabasePort";
        public const string VERITAS_ODBC_DatabaseUsername = "VERITAS_ODBC_DatabaseUsername";
        public const string VERITAS_ODBC_FAILED_LIST = "VERITAS_ODBC_FAILED_LIST";
        public const string VERITAS_ODBC_JOB_GUID = "VERITAS_ODBC_JOB_GUID";
        public const string VERITAS_ODBC_TargetURI = "VERITAS_ODBC_TargetURI";
        public const string VERITAS_ODBC_WARN_LIST = "VERITAS_ODBC_WARN_LIST";
        public const string VERITAS_OFFSET = "VERITAS_OFFSET";
        public const string VERITAS_PREFIX = "VERITAS_PREFIX";
        public const string VERITAS_SEARCH_STRING = "VERITAS_SEARCH_STRING";
        public const string VERITAS_STATUS_SPEC = "VERITAS_STATUS_SPEC";
        public const string VERITAS_SUFFIX = "VERITAS_SUFFIX";
        public const string VMware_CREDENTIALS = "VMware_CREDENTIALS";
        public const string WARNING_RESPONSECODE = "WARNING_RESPONSECODE";
    }
}
