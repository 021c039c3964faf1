/*
 * Runs the agent as a Windows service. OnStart hands the work to a background thread, which first
 * waits out or kills other running copies of the same executable. It then merges settings from a
 * one-time Startup.ini file and the service arguments into a table, applies them to the server,
 * appliance and credential configuration singletons, and saves them. A one-minute timer restarts
 * the maintenance service when it stays stopped. If registration is incomplete, a one-shot timer
 * calls the server's self-registration and re-arms itself until it succeeds, which starts the
 * AgentController, or until seven days pass and the controller uninstalls the product; otherwise
 * the controller starts at once.
 */
using System;
using System.Collections;
using System.Threading;
using System.Diagnostics;
using System.ServiceProcess;
using dradaria.agent.common;
using dradaria.agent.controller;
using dradaria.agent.framework;
using dradaria.agent.framework.wmi.common;
using dradaria.agent.framework.util;
using dradaria.agent.framework.localAssetScanner;
using dradaria.agent.framework.serverproxy;
using log4net;


namespace dradaria.agent
{
    /// <summary>
    /// This is the windows service for agent.
    /// </summary>
    internal class AgentService : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Created at the end of Start when registration is already complete, or by OnSelfRegTimer
        /// after a successful registration or when it gives up and uninstalls; StopService calls
        /// stop only when this has been set.
        /// </summary>
        private AgentController controller;
        /// <summary>
        /// One-shot timer (period Timeout.Infinite) that OnSelfRegTimer re-arms with Change after
        /// each failed attempt; it is set to null once registration succeeds or the service stops,
        /// and StopService checks that before disposing.
        /// </summary>
        private Timer SelfRegTimer;
        private TimerCallback SelfRegTimerCallback;
        /// <summary>
        /// Fires every 60 seconds from Start until StopService disposes it; each tick runs
        /// OnMaintenanceKeepAliveTimer on a thread-pool thread.
        /// </summary>
        private Timer MaintenanceKeepAliveTimer;
        private TimerCallback MaintenanceKeepAliveTimerCallback;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName set here is the name the ServiceBase infrastructure reports for this
        /// service.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = Constants.AGENT_SERVICENAME;
        }

        /// <summary>
        /// Static, so the start thread and both timer callbacks share one logger; every call site
        /// checks the matching Is...Enabled flag before building its message.
        /// </summary>
        private static AgentLog Logger = new AgentLog(
            LogManager.GetLogger(typeof(AgentService)));

        /// <summary>
        /// DateTime.MaxValue means no deadline; Start sets it to seven days ahead when registration
        /// is pending, and OnSelfRegTimer compares the clock against it after each server-reported
        /// failure.
        /// </summary>
        private DateTime UninstallTime = DateTime.MaxValue;

        /// <summary>
        /// Constructor
        /// </summary>
        public AgentService()
        {
            // This call is required by the Windows.Forms Component Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Each constant is both the prefix ParseArgument matches case-insensitively and the
        /// Hashtable key its value is stored under, trailing '=' included, so Start reads values
        /// back with these same constants.
        /// </summary>
        private static class ParameterKeys
        {
            public const string ActivationKeyOption               = "key=";
            public const string ProxyOption                       = "proxy=";
            public const string ProxyUserNameOption               = "proxyusername=";
            public const string ProxyPasswordOption               = "proxypassword=";
            public const string EncryptedProxyPasswordOption      = "encryptedproxypassword=";
            public const string UserNameOption                    = "username=";
            public const string PasswordOption                    = "password=";
            public const string EncryptedPasswordOption           = "encryptedpassword=";
            public const string AMTUserNameOption                 = "AMT_USER=";
            public const string AMTPasswordOption                 = "AMT_PASSWORD=";
            public const string EncryptedAMTPasswordOption        = "Encrypted_AMT_PASSWORD=";
            public const string DeployTypeOption                  = "DeployType=";
            public const string ServiceName                       = "ServiceName=";
            public const string UpdateClientServiceName           = "UpdateServiceName=";
            public const string ApplianceID                       = "ApplianceID=";
            public const string ServerIP                          = "ServerIP=";
            public const string SetupExe                          = "SetupExe=";
            public const string CheckerLogSent                    = "CheckerLogSent=";
            public const string CustomerID                        = "CustomerID=";
            public const string DiscoveryJobs                     = "DiscoveryJobs=";
            public const string Registered                        = "Registered=";
        }

        /// <summary>
        /// Finds other running copies of this executable: same process name, a different process
        /// id, and a main module path equal to ours ignoring case, so an unrelated program that
        /// only shares the name is left out. The result is a snapshot; callers check HasExited on
        /// each entry afterwards.
        /// </summary>
        private static Process[] GetDupeProcesses()
        {
            Process currentProcess = Process.GetCurrentProcess();
            string currentProcessName = currentProcess.MainModule.FileName;
            Process[] allProcesses = Process.GetProcessesByName(currentProcess.ProcessName);
            System.Collections.Generic.List<Process> dupeProcesses = new System.Collections.Generic.List<Process>();

            foreach (Process p in allProcesses)
            {
                if (p.Id != currentProcess.Id)
                {
                    if (string.Compare(p.MainModule.FileName, currentProcessName, true) == 0)
                    {
                        dupeProcesses.Add(p);
                    }
                }
            }

            return dupeProcesses.ToArray();
        }

        /// <summary>
        /// Waits for a process with the same name to exit
        /// </summary>
        /// <param name="maxWaitSeconds"></param>
        private static bool WaitForDupeProcessExit(uint maxWaitSeconds)
        {
            // Returns true when any duplicate existed on entry, whether it then exited or was
            // killed, so the caller knows to look again. Example with maxWaitSeconds 60: each pass
            // sleeps one second and decrements the budget, so after about 60 passes any duplicate
            // still running is killed below.
            bool hadToWait = false;
            Process[] dupeProcesses = GetDupeProcesses();

            if (dupeProcesses.Length > 0)
            {
                hadToWait = true;
            }

            // Only the processes found on entry are polled; copies started during the wait are
            // picked up by the caller's next pass.
            while (dupeProcesses.Length > 0)
            {
                Thread.Sleep(1000);

                maxWaitSeconds--;

                int runningProcessCount = 0;
                foreach (Process p in dupeProcesses)
                {
                    if (!p.HasExited)
                    {
                        runningProcessCount++;
                    }
                }

                // The wait ends as soon as every duplicate has exited or the one-second budget is
                // used up.
                if (runningProcessCount == 0 || maxWaitSeconds <= 0)
                {
                    break;
                }
            }

            // There were processes that were not killed by the client before.
            // Since they haven't told us to quit, we can only assume they are hung and should be killed.
            // Kill them here.
            foreach (Process hungProcess in dupeProcesses)
            {
                // Waiting after Kill means none of the original duplicates is still running when
                // this method returns.
                if (!hungProcess.HasExited)
                {
                    hungProcess.Kill();
                    hungProcess.WaitForExit();
                }
            }

            return hadToWait;
        }

        /// <summary>
        /// Returns true when a duplicate that is still running started later than this process;
        /// Start then returns without doing any initialization.
        /// </summary>
        private static bool CheckForNewerProcesses()
        {
            Process currentProcess = Process.GetCurrentProcess();
            Process[] dupeProcesses = GetDupeProcesses();
            bool newerProcessFound = false;

            foreach (Process p in dupeProcesses)
            {
                // Exited duplicates are ignored, and the comparison is strict, so a process with
                // an equal start time does not count as newer.
                if (!p.HasExited && p.StartTime > currentProcess.StartTime)
                {
                    newerProcessFound = true;
                    break;
                }
            }

            return newerProcessFound;
        }

        /// <summary>
        /// Returns at once and runs Start on a new thread with the service arguments, so the start
        /// request completes while Start may spend a minute or more waiting on duplicate processes.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Thread startThread = new Thread(new ParameterizedThreadStart(Start));
            startThread.Start(args);
        }

        /// <summary>
        /// Runs the whole startup on the thread made by OnStart, in order: clear duplicate copies,
        /// set the SafeBoot registry entries, start the keep-alive timer, gather parameters from
        /// Startup.ini and then the arguments, apply and save configuration, record OS bitness, and
        /// finally either begin self-registration or start the controller. Each stage catches and
        /// logs its own exceptions, so a later stage still runs.
        /// </summary>
        private void Start(object arg)
        {
            // Wait for other agents to exit (possibly for up to a minute)
            // We need to avoid conflicts with the other process

            bool hadToWait;

            // if a process is found that was started after this process
            // then quit immediately
            do
            {
                // The loop repeats until a pass finds no duplicates on entry, with a one-second
                // pause between passes to catch copies that appeared meanwhile. Example: one
                // duplicate exits after five seconds, so the first pass returns true, the second
                // finds none and returns false, and the loop ends.
                hadToWait = WaitForDupeProcessExit(60);
                if (CheckForNewerProcesses())
                {
                    // Leaves before any timer, configuration or controller is touched.
                    return;
                }
                Thread.Sleep(1000);
            } while (hadToWait);


            // The arguments OnStart passed to this thread are only read after the duplicate wait
            // has finished.
            string[] args = (string[])arg;

            if (Logger.IsInfoEnabled)
            {
                Logger.Info("***** Preparing to initialize Service ****");
            }

            if (Logger.IsInfoEnabled)
            {
                Logger.Info("***** Service = " + AppDomain.CurrentDomain.FriendlyName.ToString());
            }

            if (Logger.IsInfoEnabled)
            {
                Logger.Info("***** Current Directory = " + AppDomain.CurrentDomain.BaseDirectory.ToString());
            }

            try
            {
                // Both this service and the maintenance service are added to, or both removed
                // from, safe mode with networking according to the appliance setting; a registry
                // failure is logged and startup continues.
                if (ApplianceConfig.Instance.RunServiceOnSafeBootWithNetwork)
                {
                    RegistryUtil.AddServiceToSafeBootWithNetwork(Constants.AGENT_SERVICENAME);
                    RegistryUtil.AddServiceToSafeBootWithNetwork(Constants.AGENT_MAINTENANCE_SERVICENAME);
                }
                else
                {
                    RegistryUtil.RemoveServiceFromSafeBootWithNetwork(Constants.AGENT_SERVICENAME);
                    RegistryUtil.RemoveServiceFromSafeBootWithNetwork(Constants.AGENT_MAINTENANCE_SERVICENAME);
                }
            }
            catch (Exception e)
            {
                Logger.ErrorFormat("Configuring the SafeBoot on Network on registry failed. " +
                    "Exception: {0}", e);
            }

            // Create and start the timer for the maintenance service
            MaintenanceKeepAliveTimerCallback = new TimerCallback(OnMaintenanceKeepAliveTimer);
            // The first tick comes one minute after start and then every minute. It is created
            // before parameters are parsed, so the keep-alive runs even while registration is
            // still pending.
            MaintenanceKeepAliveTimer = new System.Threading.Timer(MaintenanceKeepAliveTimerCallback,
                null, 60000, 60000);

            // Collects raw option values keyed by the ParameterKeys constants. Startup.ini lines
            // go in first and service arguments afterwards, so an argument overwrites the same key
            // taken from the file.
            Hashtable paramTable = new Hashtable();

            // check startup.ini
            try
            {
                // Startup.ini is looked for in the application base directory, with a backslash
                // added when the base path lacks one.
                System.String fileName = AppDomain.CurrentDomain.BaseDirectory.ToString();
                if (false == fileName.EndsWith("\\"))
                {
                    fileName += "\\";
                }
                fileName += "Startup.ini";

                if (System.IO.File.Exists(fileName))
                {
                    System.IO.StreamReader file = new System.IO.StreamReader(fileName);
                    if (file != null)
                    {
                        String line;
                        while ((line = file.ReadLine()) != null)
                        {
                            line = line.Trim();
                            // Lines without '=' are skipped; every other line goes to
                            // ParseArgument, which logs a warning for an unknown key.
                            int index = line.IndexOf('=');
                            if (index != -1)
                            {
                                ParseArgument(paramTable, line);
                            }
                        }
                    }
                    file.Close();
                    // The file is deleted once read, so its values apply to this start and live on
                    // only through the configuration saved below. An exception while reading is
                    // caught below and leaves the file in place.
                    System.IO.File.Delete(fileName);
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("OnStart: caught error: " + ex.Message);
                }
            }

            // check arguments
            if (args.Length > 0)
            {
                try
                {
                    // Each argument is trimmed and parsed the same way as a Startup.ini line; an
                    // exception ends the loop, so later arguments are not parsed.
                    foreach (System.String line in args)
                    {
                        ParseArgument(paramTable, line.Trim());
                    }
                }
                catch (Exception ex)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("OnStart: caught error: " + ex.Message);
                    }
                }
            }

            // validate the inputs
            {
                // The activation key is only passed to KeyDecode.Decode; a decoding exception is
                // logged and startup goes on.
                String key = (String)paramTable[ParameterKeys.ActivationKeyOption];
                if (key != null)
                {
                    try
                    {
                        KeyDecode.Decode(key);
                    }
                    catch (Exception e)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("OnStart: Failed to decode activation key. Error = {0}.",
                                e.Message);
                        }
                    }
                }

                // Each proxy or credential value present in the table replaces the stored setting
                // and absent keys leave it alone; an empty value, as from a bare 'proxy=', is not
                // null and is still applied.
                if (paramTable[ParameterKeys.ProxyOption] != null)
                {
                    ServerConfig.Instance.Proxy = (String)paramTable[ParameterKeys.ProxyOption];
                }

                if (paramTable[ParameterKeys.UserNameOption] != null)
                {
                    CredentialsConfig.Instance.AgentUserName = (String)paramTable[ParameterKeys.UserNameOption];
                }

                if (paramTable[ParameterKeys.PasswordOption] != null)
                {
                    CredentialsConfig.Instance.AgentPassword = (String)paramTable[ParameterKeys.PasswordOption];
                }

                if (paramTable[ParameterKeys.ProxyUserNameOption] != null)
                {
                    CredentialsConfig.Instance.ProxyUserName = (String)paramTable[ParameterKeys.ProxyUserNameOption];
                }

                if (paramTable[ParameterKeys.ProxyPasswordOption] != null)
                {
                    CredentialsConfig.Instance.ProxyPassword = (String)paramTable[ParameterKeys.ProxyPasswordOption];
                }

                if (paramTable[ParameterKeys.AMTUserNameOption] != null)
                {
                    CredentialsConfig.Instance.AMTUserName = (String)paramTable[ParameterKeys.AMTUserNameOption];
                }

                if (paramTable[ParameterKeys.AMTPasswordOption] != null)
                {
                    CredentialsConfig.Instance.AMTPassword = (String)paramTable[ParameterKeys.AMTPasswordOption];
                }

                // The decrypted Encrypted_AMT_PASSWORD is applied after AMT_PASSWORD, so when both
                // are given the decrypted one is kept.
                if (paramTable[ParameterKeys.EncryptedAMTPasswordOption] != null)
                {
                    CredentialsConfig.Instance.AMTPassword = (String)paramTable[ParameterKeys.EncryptedAMTPasswordOption];
                }

                // ApplianceID must parse as an int; a non-numeric value is logged as fatal and the
                // stored ID is kept.
                String applianceId = (String)paramTable[ParameterKeys.ApplianceID];
                if (!string.IsNullOrEmpty(applianceId))
                {
                    int id;
                    if (int.TryParse(applianceId, out id))
                    {
                        ApplianceConfig.Instance.ApplianceID = id;
                    }
                    else
                    {
                        if (Logger.IsFatalEnabled)
                        {
                            Logger.Fatal("OnStart: invalid appliance id : " + applianceId);
                        }
                    }
                }

                String serverIP = (String)paramTable[ParameterKeys.ServerIP];
                if (!String.IsNullOrEmpty(serverIP))
                {
                    ServerConfig.Instance.ServerIP = serverIP;
                }

                // DeployType is trimmed and compared ignoring case: Local_Windows,
                // Network_Windows, Workgroup_windows and Agent map to the four AgentDeployType
                // values, and any other text is logged while DeployType keeps its stored value.
                String deployType = (String)paramTable[ParameterKeys.DeployTypeOption];
                if (!String.IsNullOrEmpty(deployType))
                {
                    deployType = deployType.Trim();
                    if (String.Compare(deployType, "Local_Windows", true) == 0)
                    {
                        ApplianceConfig.Instance.DeployType =
                            dradaria.agent.framework.ApplianceConfig.AgentDeployType.Local_Windows;
                    }
                    else if (String.Compare(deployType, "Network_Windows", true) == 0)
                    {
                        ApplianceConfig.Instance.DeployType =
                            dradaria.agent.framework.ApplianceConfig.AgentDeployType.Network_Windows;
                    }
                    else if (String.Compare(deployType, "Workgroup_windows", true) == 0)
                    {
                        ApplianceConfig.Instance.DeployType =
                            dradaria.agent.framework.ApplianceConfig.AgentDeployType.Workgroup_Windows;
                    }
                    else if (String.Compare(deployType, "Agent", true) == 0)
                    {
                        ApplianceConfig.Instance.DeployType =
                            dradaria.agent.framework.ApplianceConfig.AgentDeployType.Agent;
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("OnStart: invalid deployment type: {0}. Default to \"Agent\".",
                                deployType);
                        }
                    }
                }

                if (!String.IsNullOrEmpty((String)paramTable[ParameterKeys.SetupExe]))
                {
                    ApplianceConfig.Instance.SetupFileToDelete = (String)paramTable[ParameterKeys.SetupExe];
                }

                // Only the presence of CheckerLogSent matters: its value is never read, so
                // 'CheckerLogSent=1' also sets the flag to false.
                if (paramTable.ContainsKey(ParameterKeys.CheckerLogSent))
                {
                    ApplianceConfig.Instance.CheckerLogSent = false;
                }

                // A DiscoveryJobs key with an empty value clears the stored jobs; when the key is
                // absent they stay as they were.
                if (paramTable.ContainsKey(ParameterKeys.DiscoveryJobs))
                {
                    if (!String.IsNullOrEmpty((String)paramTable[ParameterKeys.DiscoveryJobs]))
                    {
                        ApplianceConfig.Instance.DiscoveryJobs = (String)paramTable[ParameterKeys.DiscoveryJobs];
                    }
                    else
                    {
                        ApplianceConfig.Instance.DiscoveryJobs = String.Empty;
                    }
                }

                // Only the exact text '1' marks registration complete; any other value, including
                // an empty one, marks it incomplete. This flag decides at the end of Start whether
                // self-registration runs.
                if (paramTable.ContainsKey(ParameterKeys.Registered))
                {
                    if (String.Compare((String)paramTable[ParameterKeys.Registered], "1") == 0)
                    {
                        ApplianceConfig.Instance.CompletedRegistration = true;
                    }
                    else
                    {
                        ApplianceConfig.Instance.CompletedRegistration = false;
                    }
                }

                // A customer ID that does not parse as an int is logged and the stored value is
                // kept.
                if (!String.IsNullOrEmpty((String)paramTable[ParameterKeys.CustomerID]))
                {
                    int customerId;
                    if (int.TryParse((String)paramTable[ParameterKeys.CustomerID],
                        out customerId))
                    {
                        ApplianceConfig.Instance.CustomerID = customerId;
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("OnStart: failed to parse customer ID: {0}",
                                (String)paramTable[ParameterKeys.CustomerID]);
                        }
                    }
                }

                // The temp folder is Temp at the root of the drive holding the base directory; for
                // example, a base of D:\Agent\ gives D:\Temp. TempLocation is set only when this
                // start creates the folder, so an existing folder leaves the setting as it was.
                String tempLocation = AppDomain.CurrentDomain.BaseDirectory.ToString()[0] + ":\\Temp";
                if (!System.IO.Directory.Exists(tempLocation))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(tempLocation);
                        ApplianceConfig.Instance.TempLocation = tempLocation;
                    }
                    catch (Exception e)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("OnStart: Failed to create the temp directory: {0}. Error = {1}.",
                                tempLocation, e.Message);
                        }
                    }
                }
            }

            try
            {
                // All three configurations are saved before the OS check, so the parsed settings
                // persist even when the architecture lookup throws.
                ServerConfig.Instance.Save();
                ApplianceConfig.Instance.Save();
                CredentialsConfig.Instance.Save();

                dradaria.agent.framework.wmi.common.WMIHelper.OSArchitecture osArch =
                    dradaria.agent.framework.wmi.common.WMIHelper.GetOSArchitecture();

                // Only the 64-bit result changes configuration, which is why ApplianceConfig is
                // saved a second time here; a 32-bit or unknown result leaves Is64Bit untouched.
                if (osArch == dradaria.agent.framework.wmi.common.WMIHelper.OSArchitecture.SixtyFourBit)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug(" OnStart: 64 bit Windows OS is detected.");
                    }
                    ApplianceConfig.Instance.Is64Bit = true;
                    ApplianceConfig.Instance.Save();
                }
                else if (osArch == dradaria.agent.framework.wmi.common.WMIHelper.OSArchitecture.ThirtyTwoBit)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug(" OnStart: 32 bit Windows OS is detected.");
                    }
                }
                else
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error(" OnStart: Unable to detect windows os type.");
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("OnStart: Exception caught when update config. Error ={0}.",
                        e.Message);
                }

            }

            // When registration is incomplete, the controller is not started here. A one-shot
            // timer fires OnSelfRegTimer after half a second, and the uninstall deadline is set.
            if (!ApplianceConfig.Instance.CompletedRegistration)
            {
                // Start the timer for self registration
                SelfRegTimerCallback = new TimerCallback(OnSelfRegTimer);
                SelfRegTimer = new Timer(SelfRegTimerCallback, null, 500, Timeout.Infinite);

                // Example: a start at noon on a Monday gives a deadline of noon the following
                // Monday; every start that finds registration incomplete sets a new deadline.
                UninstallTime = DateTime.Now.Add(new TimeSpan(7, 0, 0, 0));

                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("***** Started self registration ****");
                }
            }
            else
            {
                // ALl is well, start the controller as usual.
                controller = new AgentController();
                controller.start();

                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("***** Successfully started Agent Service ****");
                }
            }
        }

        /// <summary>
        /// Looks up the maintenance service by exact, case-sensitive name and starts it only after
        /// it has been seen not running for over two minutes. Example with the one-minute tick:
        /// first seen stopped at T, so T is recorded; the tick near T+1 minute does nothing; Start
        /// is called on the first tick later than T+2 minutes. Any exception is logged and the next
        /// tick tries again.
        /// </summary>
        void OnMaintenanceKeepAliveTimer(Object stateObject)
        {
            try
            {
                System.ServiceProcess.ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();
                ServiceController ms = null;
                for (int idx = 0; idx < services.Length; ++idx)
                {
                    if (string.Compare(services[idx].ServiceName, Constants.AGENT_MAINTENANCE_SERVICENAME) == 0)
                    {
                        ms = services[idx];
                        break;
                    }
                }
                if (ms == null)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("***** Unable to find maintenance service ****");
                    }
                }
                else if (ms.Status == ServiceControllerStatus.Running)
                {
                    // Seeing the service running clears the marker, so a later stop gets a fresh
                    // two-minute grace period.
                    MaintenanceDownTime = DateTime.MinValue;
                }
                else if (MaintenanceDownTime == DateTime.MinValue)
                {
                    MaintenanceDownTime = DateTime.Now;
                }
                else if (MaintenanceDownTime.Add(new TimeSpan(0, 2, 0)).CompareTo(DateTime.Now) < 0)
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("***** Maintenance service is not running, starting it... ****");
                    }
                    // MaintenanceDownTime is left as it is, so if the service still is not running
                    // on the next tick, Start is called again.
                    ms.Start();
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Maintenance Service Keep Alive: Exception: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Used only by OnMaintenanceKeepAliveTimer; DateTime.MinValue means no outage is being
        /// timed.
        /// </summary>
        private DateTime MaintenanceDownTime = DateTime.MinValue;
        /// <summary>
        /// Do registration with server
        /// </summary>
        /// <param name="stateObject"></param>
        void OnSelfRegTimer(Object stateObject)
        {
            // success and retryMinutes decide how the timer is handled at the end: the
            // registration RPC can set retryMinutes, while a failed IP lookup or an exception sets
            // it to 30.
            bool success = false;
            int retryMinutes = 0;

            if (Logger.IsInfoEnabled)
            {
                Logger.Info("SelfReg: Starting");
            }

            try
            {
                string localIPAddress;

                // Registration is tried only when a local IP address is found; without one, the
                // attempt is retried in 30 minutes and the uninstall deadline is not checked.
                if (LocalIP.GetLocalIP(out localIPAddress))
                {
                    T_ApplianceRegistration reg = new T_ApplianceRegistration();
                    reg.SilentInstall = true;
                    reg.ApplianceType = "Agent";
                    // With ApplianceID -1 the request carries the CustomerID; with any other value
                    // it carries the ApplianceID and leaves CustomerID unset.
                    if (dradaria.agent.framework.ApplianceConfig.Instance.ApplianceID == -1)
                    {
                        reg.CustomerID = dradaria.agent.framework.ApplianceConfig.Instance.CustomerID;
                    }
                    else
                    {
                        reg.ApplianceID = dradaria.agent.framework.ApplianceConfig.Instance.ApplianceID;
                    }
                    reg.IPAddress = localIPAddress;
                    // LocalAsset comes from NALocalAssetScanner's initial check, and an empty
                    // NetworkAssetDiscovery array is sent.
                    reg.LocalAsset = NALocalAssetScanner.Instance.InitialCheck();
                    reg.NetworkAssetDiscovery = new T_NetworkAssetDiscovery[0];
                    reg.OSID = "winnt";
                    reg.Version = ApplianceConfig.Instance.ApplianceVersion;
                    string amtUser = CredentialsConfig.Instance.AMTUserName;
                    if (string.IsNullOrEmpty(amtUser))
                    {
                        amtUser = string.Empty;
                    }
                    string amtPassword = CredentialsConfig.Instance.AMTPassword;
                    if (string.IsNullOrEmpty(amtPassword))
                    {
                        amtPassword = string.Empty;
                    }
                    // AMT credentials are sent as the user name, a tab character, then the
                    // password, with null values replaced by empty text; user 'admin' with no
                    // password gives 'admin' followed by a lone tab.
                    reg.AMTCredentials = amtUser + '\x09' + amtPassword;

                    if (!string.IsNullOrEmpty(ServerConfig.Instance.Proxy))
                    {
                        string proxyString = "";
                        if (!string.IsNullOrEmpty(CredentialsConfig.Instance.ProxyUserName))
                        {
                            proxyString += CredentialsConfig.Instance.ProxyUserName;
                            if (!string.IsNullOrEmpty(CredentialsConfig.Instance.ProxyPassword))
                            {
                                proxyString += ":" + CredentialsConfig.Instance.ProxyPassword;
                            }
                            proxyString += "@";
                        }
                        string s = ServerConfig.Instance.Proxy;
                        s = s.Replace("https://", "");
                        s = s.Replace("http://", "");
                        proxyString += s;
                        reg.ProxyString = proxyString;
                    }
                    else
                    {
                        reg.ProxyString = string.Empty;
                    }
                    reg.AutoImport = true;

                    int retVal = 0;
                    string retMsg = null;
                    // The call fills retVal, retryMinutes and retMsg; on success retVal becomes
                    // the appliance ID, and on failure retryMinutes sets the delay before the next
                    // try.
                    if (dradaria.agent.framework.rpc.ServerProxy.Instance.applianceSelfRegistration(reg, ref retVal, ref retryMinutes, ref retMsg))
                    {
                        // The registered state is saved before the controller starts, so a restart
                        // after this point takes the already-registered path in Start, and the
                        // stored discovery jobs are cleared as part of it.
                        ApplianceConfig.Instance.ApplianceID = retVal;
                        ApplianceConfig.Instance.DiscoveryJobs = string.Empty;
                        ApplianceConfig.Instance.CompletedRegistration = true;
                        ApplianceConfig.Instance.Save();
                        success = true;

                        if (Logger.IsInfoEnabled)
                        {
                            Logger.Info("SelfReg: Registration succeeded");
                        }

                        // ALl is well, start the controller as usual.
                        controller = new AgentController();
                        controller.start();

                        if (Logger.IsInfoEnabled)
                        {
                            Logger.Info("***** Successfully started Agent Service ****");
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error("SelfReg: Failed to register appliance: " + retMsg);
                        }

                        // Registration has failed, if we haven't been able to start, before we don't have
                        // any other option but to uninstall.
                        if (DateTime.Compare(DateTime.Now, UninstallTime) > 0)
                        {
                            if (Logger.IsInfoEnabled)
                            {
                                Logger.Info("***** Unable to self register, uninstalling... ****");
                            }
                            // The event is written to the Windows event log under the 'Windows
                            // Agent' source. A fresh controller is created only to run Uninstall,
                            // and because the field holds it, StopService will later call stop on
                            // it; success stays false, so the timer is still re-armed below.
                            EventLog.WriteEntry("Windows Agent", "Unable to self register agent. Product is being uninstalled.",
                                EventLogEntryType.Information);
                            controller = new AgentController();
                            controller.Uninstall();
                        }
                    }
                }
                else
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("SelfReg: Failed to get local IP address");
                    }
                    retryMinutes = 30;
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("SelfReg: Exception: " + e.Message);
                }
                // Any exception, such as one from the asset scan or the RPC, retries in a fixed 30
                // minutes and never reaches the uninstall check.
                retryMinutes = 30;
            }

            // A failed attempt re-arms the one-shot timer with retryMinutes turned into
            // milliseconds: 30 minutes becomes 1,800,000 ms, and a 0 from the server makes it fire
            // again at once. StopService may have cleared the timer meanwhile.
            Timer selfRegTimer = SelfRegTimer;
            if (!success)
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.InfoFormat("SelfReg: Registration failed, retrying in {0} minutes", retryMinutes.ToString());
                }

                // retry after 
                if (selfRegTimer != null)
                    selfRegTimer.Change(retryMinutes * 60000, Timeout.Infinite);
            }
            else
            {
                // Destroy the timer
                if (selfRegTimer != null)
                    selfRegTimer.Dispose();
                // Disposing and clearing the timer stops further attempts and keeps StopService
                // from disposing it a second time.
                SelfRegTimer = null;
            }

            if (Logger.IsInfoEnabled)
            {
                Logger.Info("SelfReg: Ending");
            }
        }

        /// <summary>
        /// This event is fired when the service is stopped.
        /// </summary>
        protected override void OnStop()
        {
            // StopService runs on its own thread and OnStop waits at most 20 seconds for it; after
            // that OnStop returns while the thread keeps running.
            Thread stopThread = new Thread(StopService);
            stopThread.Start();
            stopThread.Join(20 * 1000);
        }

        /// <summary>
        /// Stops the service and the controller.
        /// </summary>
        void StopService()
        {
            // Shut down self reg timer
            if (SelfRegTimer != null)
            {
                SelfRegTimer.Dispose();
                SelfRegTimer = null;
            }

            // Shut down maintenance keep alive timer
            if (MaintenanceKeepAliveTimer != null)
            {
                MaintenanceKeepAliveTimer.Dispose();
                MaintenanceKeepAliveTimer = null;
            }

            // A controller exists only once registration was found complete, has just succeeded,
            // or an uninstall was begun; otherwise only the timers are torn down.
            if (controller != null)
            {
                controller.stop();
            }

            // log4net is shut down last, after the controller has stopped, so messages logged
            // during the controller's stop are still written.
            log4net.LogManager.Shutdown();
        }

        /// <summary>
        /// Matches the option against each ParameterKeys prefix in turn, ignoring case, and stores
        /// the text after the prefix under that key; the first matching prefix wins, and a repeated
        /// key overwrites the earlier value. Example: 'serverip=server1' stores 'server1' under
        /// 'ServerIP='. Password branches write no debug log, and encrypted values are hex-decoded
        /// and decrypted through Unprotect before they are stored.
        /// </summary>
        private void ParseArgument(Hashtable paramTable, String option)
        {
            if (option.StartsWith(ParameterKeys.ActivationKeyOption, true, null))
            {
                paramTable[ParameterKeys.ActivationKeyOption] = option.Substring(ParameterKeys.ActivationKeyOption.Length);
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("OnStart: Activation Key received.");
                }
            }
            else if (option.StartsWith(ParameterKeys.DeployTypeOption, true, null))
            {
                paramTable[ParameterKeys.DeployTypeOption] = option.Substring(ParameterKeys.DeployTypeOption.Length);
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("OnStart: DeployType: {0}.",
                        option.Substring(ParameterKeys.DeployTypeOption.Length));
                }
            }
            else if (option.StartsWith(ParameterKeys.ProxyOption, true, null))
            {
                paramTable[ParameterKeys.ProxyOption] = option.Substring(ParameterKeys.ProxyOption.Length);
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("OnStart: Proxy: {0}.",
                        option.Substring(ParameterKeys.ProxyOption.Length));
                }
            }
            else if (option.StartsWith(ParameterKeys.ProxyUserNameOption, true, null))
            {
                paramTable[ParameterKeys.ProxyUserNameOption] = option.Substring(ParameterKeys.ProxyUserNameOption.Length);
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("OnStart: ProxyUserName: {0}.",
                        option.Substring(ParameterKeys.ProxyUserNameOption.Length));
                }
            }
            else if (option.StartsWith(ParameterKeys.ProxyPasswordOption, true, null))
            {
                paramTable[ParameterKeys.ProxyPasswordOption] = option.Substring(ParameterKeys.ProxyPasswordOption.Length);
            }
            else if (option.StartsWith(ParameterKeys.EncryptedProxyPasswordOption, true, null))
            {
                String pwd = option.Substring(ParameterKeys.EncryptedProxyPasswordOption.Length);
                String decrypted;
                // The decrypted proxy password is stored under the plain proxypassword= key, so
                // Start applies it exactly like a plain value; whichever of the two options comes
                // later is kept.
                if (Unprotect(pwd, "<PROXY_PASSWORD_ENTROPY>", out decrypted))
                {
                    paramTable[ParameterKeys.ProxyPasswordOption] = decrypted;
                }
                else if (Logger.IsErrorEnabled)
                {
                    Logger.Error("OnStart: Failed to decrypt EncryptedProxyPasswordOption");
                }
            }
            else if (option.StartsWith(ParameterKeys.UserNameOption, true, null))
            {
                paramTable[ParameterKeys.UserNameOption] = option.Substring(ParameterKeys.UserNameOption.Length);
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("OnStart: UserName: {0}.",
                        option.Substring(ParameterKeys.UserNameOption.Length));
                }
            }
            else if (option.StartsWith(ParameterKeys.PasswordOption, true, null))
            {
                paramTable[ParameterKeys.PasswordOption] = option.Substring(ParameterKeys.PasswordOption.Length);
            }
            else if (option.StartsWith(ParameterKeys.EncryptedPasswordOption, true, null))
            {
                String pwd = option.Substring(ParameterKeys.EncryptedPasswordOption.Length);
                String decrypted;
                // Like the proxy case, the decrypted agent password replaces any plain password=
                // value given earlier, and a later plain value replaces it.
                if (Unprotect(pwd, "<PASSWORD_ENTROPY>", out decrypted))
                {
                    paramTable[ParameterKeys.PasswordOption] = decrypted;
                }
                else if (Logger.IsErrorEnabled)
                {
                    Logger.Error("OnStart: Failed to decrypt EncryptedPasswordOption");
                }
            }
            else if (option.StartsWith(ParameterKeys.AMTUserNameOption, true, null))
            {
                paramTable[ParameterKeys.AMTUserNameOption] = option.Substring(ParameterKeys.AMTUserNameOption.Length);
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("OnStart: AMTUserName: {0}.",
                        option.Substring(ParameterKeys.AMTUserNameOption.Length));
                }
            }
            else if (option.StartsWith(ParameterKeys.AMTPasswordOption, true, null))
            {
                paramTable[ParameterKeys.AMTPasswordOption] = option.Substring(ParameterKeys.AMTPasswordOption.Length);
            }
            else if (option.StartsWith(ParameterKeys.EncryptedAMTPasswordOption, true, null))
            {
                String pwd = option.Substring(ParameterKeys.EncryptedAMTPasswordOption.Length);
                String decrypted;
                if (Unprotect(pwd, "<AMT_PASSWORD_ENTROPY>", out decrypted))
                {
                    // Unlike the other encrypted options, this one keeps its own key, and Start
                    // applies it after AMT_PASSWORD.
                    paramTable[ParameterKeys.EncryptedAMTPasswordOption] = decrypted;
                }
                else if (Logger.IsErrorEnabled)
                {
                    Logger.Error("OnStart: Failed to decrypt EncryptedAMTPasswordOption");
                }
            }
            else if (option.StartsWith(ParameterKeys.ServiceName, true, null))
            {
                paramTable[ParameterKeys.ServiceName] = option.Substring(ParameterKeys.ServiceName.Length);
            }
            else if (option.StartsWith(ParameterKeys.UpdateClientServiceName, true, null))
            {
                paramTable[ParameterKeys.UpdateClientServiceName] = option.Substring(ParameterKeys.UpdateClientServiceName.Length);
            }
            else if (option.StartsWith(ParameterKeys.ApplianceID, true, null))
            {
                paramTable[ParameterKeys.ApplianceID] = option.Substring(ParameterKeys.ApplianceID.Length);
            }
            else if (option.StartsWith(ParameterKeys.ServerIP, true, null))
            {
                paramTable[ParameterKeys.ServerIP] = option.Substring(ParameterKeys.ServerIP.Length);
            }
            else if (option.StartsWith(ParameterKeys.SetupExe, true, null))
            {
                paramTable[ParameterKeys.SetupExe] = option.Substring(ParameterKeys.SetupExe.Length);
            }
            else if (option.StartsWith(ParameterKeys.CheckerLogSent, true, null))
            {
                paramTable[ParameterKeys.CheckerLogSent] = option.Substring(ParameterKeys.CheckerLogSent.Length);
            }
            else if (option.StartsWith(ParameterKeys.DiscoveryJobs, true, null))
            {
                paramTable[ParameterKeys.DiscoveryJobs] = option.Substring(ParameterKeys.DiscoveryJobs.Length);
            }
            else if (option.StartsWith(ParameterKeys.CustomerID, true, null))
            {
                paramTable[ParameterKeys.CustomerID] = option.Substring(ParameterKeys.CustomerID.Length);
            }
            else if (option.StartsWith(ParameterKeys.Registered, true, null))
            {
                paramTable[ParameterKeys.Registered] = option.Substring(ParameterKeys.Registered.Length);
            }
            else
            {
                // Unknown options are only logged, including a known name without its '=', such as
                // a bare 'ServerIP'.
                if (Logger.IsWarnEnabled)
                {
                    Logger.WarnFormat("OnStart: Invalid parameter received: {0}.", option);
                }
            }
        }

        /// <summary>
        /// Turns a hex string into bytes, two characters per byte, and decrypts them with Windows
        /// DPAPI at machine scope using the ASCII bytes of the entropy string, so data protected on
        /// another machine or with other entropy fails. The plaintext is read with the system
        /// default code page. Example: 'ab0f' becomes bytes 0xAB and 0x0F. An odd length, a bad hex
        /// pair or a failed decryption logs an error, sets decrypted to null and returns false.
        /// </summary>
        private static bool Unprotect(string pwd, string entropy, out string decrypted)
        {
            if (pwd.Length % 2 == 0)
            {
                // Convert pwd from hex string
                byte[] data = new byte[pwd.Length / 2];
                for (int i = 0; i < pwd.Length; i += 2)
                {
                    try
                    {
                        // Each two-character slice is parsed in base 16; a pair that is not hex
                        // throws, which ends parsing with a false result.
                        data[i / 2] = (byte)Convert.ToUInt32(pwd.Substring(i, 2), 16);
                    }
                    catch (Exception e)
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error("Unprotect: Error parsing hex data: " + e.Message);
                        }
                        decrypted = null;
                        return false;
                    }
                }

                // Convert entropy
                Byte[] entropyBytes = System.Text.Encoding.ASCII.GetBytes(entropy);

                // Decrypt
                byte[] decryptedBytes;
                try
                {
                    decryptedBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                        data, entropyBytes,
                        System.Security.Cryptography.DataProtectionScope.LocalMachine
                        );

                    decrypted = System.Text.Encoding.Default.GetString(decryptedBytes);
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("Unprotect: Error decrypting: " + e.Message);
                    }
                    decrypted = null;
                    return false;
                }
            }
            else
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Unprotect: Wrong data length");
                }
                decrypted = null;
                return false;
            }
            return true;
        }
    }
}
