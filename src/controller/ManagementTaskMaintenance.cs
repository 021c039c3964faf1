/*
 * Reports the outcome of remote-execution tasks whose processes were recorded as in progress by
 * ManagementTaskMaintenanceConfig. A thread-pool timer runs CheckStatus, which reports tasks whose
 * process is gone without a real exit code. On its first pass with records, CheckStatus also
 * attaches a ProcessMonitor to each still-running process. ProcessCallback receives a monitor's
 * result and reports the actual exit code. Both paths build an activity list, a task result and a
 * DTOResponse handed to DataSender, then delete the record, holding lockProcessing so the two
 * never run at the same time.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;
using dradaria.agent.framework.serverproxy;
using log4net;

namespace dradaria.agent.controller
{
    public class ManagementTaskMaintenance
    {
        private AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ManagementTaskMaintenance)));

        private Timer timer;
        private TimerCallback timerDelegate;

        /// <summary>
        /// Millisecond units for the timer interval arithmetic.
        /// </summary>
        const long HOUR  = 3600000L;
        const long MINUTE = 60000L;
        const long SEC = 1000L;
        /// <summary>
        /// Set after the first CheckStatus pass that found at least one record; until then, every
        /// pass attaches monitors to running processes.
        /// </summary>
        private bool ranOnce;

        /// <summary>
        /// Created on first use of the type, which also runs the constructor's file creation once.
        /// </summary>
        static readonly ManagementTaskMaintenance instance = new ManagementTaskMaintenance();
        /// <summary>
        /// CheckStatus and ProcessCallback may run on different thread-pool threads against the
        /// same records, so both lock on this object.
        /// </summary>
        private object lockProcessing = new object();

        private static string MESSAGE_NO_EXIT_STATUS = "Process has exited but the exit status was not available.";

        private ManagementTaskMaintenance()
        {
            //Attempt to create the InProgress tasks file.
            ManagementTaskMaintenanceConfig.Instance.CreateInitialFile(logger);
        }
        public void Start()
        {           
            InitializeTimer();
        }
        /// <summary>
        /// Disposing the timer stops further CheckStatus calls. Start must have run first, since
        /// timer is only assigned there.
        /// </summary>
        public void Stop()
        {
            timer.Dispose();
            timerDelegate = null;
        }

        private void InitializeTimer()
        {
            timerDelegate = new TimerCallback(CheckStatus);
            // The first check fires 30 seconds after Start (30000 ms), then every 15 minutes
            // (900000 ms). CheckStatus never reads the state object.
            timer = new Timer(timerDelegate, new object(), 30*SEC, 15*MINUTE);
        }            

        //  Check the status of the tasks every 15 min
        private void CheckStatus(object state)
        {
            // The lock covers the whole try statement, so a pass and a monitor callback cannot
            // overlap.
            lock (lockProcessing) // the same records as ProcessCallback
            try
            {
                if (logger.IsInfoEnabled) logger.Info("ManagementTaskMaintenance Timer fired.");

                //Retrieve all the tasks still In Progress.
                ArrayList processTasks = ManagementTaskMaintenanceConfig.Instance.GetRecords(logger);

                //Loop through the tasks checking their process is not running.
                foreach (object o in processTasks)
                {
                    ManagementTaskMaintenanceConfig.ProcessStatusInfo runningTask = (ManagementTaskMaintenanceConfig.ProcessStatusInfo)o;
                    // When the process id no longer exists, the record is reported as finished
                    // because its exit code can no longer be read here.
                    if (IsProcessRunning(runningTask.ProcessID) == false)
                    {
                        //Process is not running.  Have to report on its status.
                        try
                        {
                            logger.InfoFormat("Process {0} has exited for RemoteExecutionID:{1}", runningTask.ProcessID, runningTask.RemoteExecutionID);
                            ProcessMonitor process = new ProcessMonitor(runningTask.RemoteExecutionID, logger);

                            //Use the saved stderr, stdout from the File.
                            ProcessMonitorResult result = process.GetResults();
                            string message = GetMessage(result);

                            if (message != null)
                            {
                                message = MESSAGE_NO_EXIT_STATUS + message;
                            }
                            else
                            {
                                message = MESSAGE_NO_EXIT_STATUS;
                            }

                            // Status "0" makes CreateActivityResultData mark the activity as
                            // successful, even though the real exit code is unknown.
                            ArrayList activityResultArray = CreateActivityResultData(runningTask.DeviceURI, runningTask.UserName, "0", message);
                            SendDeviceResult(GenerateTaskResult(activityResultArray, runningTask.RemoteExecutionID), runningTask.RemoteExecutionID);
                        }
                        catch (Exception e)
                        {
                            // A send failure is only logged. The delete below runs in its own try,
                            // so the record is removed even when reporting failed and is not
                            // reported again.
                            logger.Error("Failed to submit ManagementTask status to server", e);
                        }

                        //Delete the record
                        try
                        {
                            //Finally remove the task from the xml file.
                            ManagementTaskMaintenanceConfig.Instance.DeleteRecord(runningTask.RemoteExecutionID, logger);
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Failed to DeleteRecord.", ex);
                        }

                    }
                    else
                    {
                        //Process is still running.
                        logger.InfoFormat("Process {0} is still running for RemoteExecutionID:{1}", runningTask.ProcessID, runningTask.RemoteExecutionID);

                        //We have to monitor for the exit code. We do the check only on the first start of the agent
                        if (!ranOnce)
                        {
                            // This monitor watches the live process with the stored timeout and
                            // calls ProcessCallback when it ends. A task first seen running after
                            // ranOnce is set gets no monitor; it is reported by a later pass once
                            // its process is gone.
                            ProcessMonitor process = new ProcessMonitor(runningTask.RemoteExecutionID, runningTask.ProcessID, runningTask.Timeout, logger);
                            process.StartMonitoring(new ProcessMonitor.CallbackDelegate(ProcessCallback));
                        }
                    }
                }

                // After a pass with no records, ranOnce stays false, so the first pass that does
                // find records still attaches monitors.
                if (!ranOnce && processTasks.Count > 0)
                {
                    ranOnce = true;
                }
            }
            catch (Exception ex)
            {
                // An exception from reading records ends this pass, and the next timer tick tries
                // again.
                logger.Warn("ManagementTaskMaintenance::CheckStatus" + ex.Message);
            }
        }

        /// <summary>
        /// Every record whose ProcessID equals the result's pid is reported with the real exit code
        /// and then deleted. Nothing is caught here: if sending throws, DeleteRecord is skipped and
        /// the record stays, and CheckStatus later reports it as exited without status.
        /// </summary>
        public void ProcessCallback(ProcessMonitorResult result)
        {
             lock(lockProcessing)
             {
                //Retrieve all the tasks still In Progress.
                ArrayList processTasks = ManagementTaskMaintenanceConfig.Instance.GetRecords(logger);

                foreach (object o in processTasks)
                {
                    ManagementTaskMaintenanceConfig.ProcessStatusInfo runningTask = (ManagementTaskMaintenanceConfig.ProcessStatusInfo)o;
                    if (runningTask.ProcessID == result.GetPid())
                    {
                        string message = GetMessage(result);
                        // The exit code becomes the status string; 0 maps to success and anything
                        // else, such as 1, to failure.
                        ArrayList activityResultArray = CreateActivityResultData(runningTask.DeviceURI, runningTask.UserName, result.GetExitCode().ToString(), message);
                        SendDeviceResult(GenerateTaskResult(activityResultArray, runningTask.RemoteExecutionID), runningTask.RemoteExecutionID);
                        ManagementTaskMaintenanceConfig.Instance.DeleteRecord(runningTask.RemoteExecutionID, logger);
                    }
                }
            }
        }

        /// <summary>
        /// Return a string with stdout, stderr from ProcessMonitorResult
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private string GetMessage(ProcessMonitorResult result)
        {
            // Starting from String.Empty means the result is never null; when both streams are
            // empty it is "". Stderr comes before stdout, and each line break becomes the five-bar
            // separator, so stderr "a\r\nb" on Windows gives "|||||ErrorOutput:a|||||b".
            string message = String.Empty;
            string stderr = result.GetStdError();
            string stdout = result.GetStdOutput();
          
            if (!String.IsNullOrEmpty(stderr))
            {
                message += "|||||ErrorOutput:" + stderr.Replace(Environment.NewLine, "|||||");
            }
            if (!String.IsNullOrEmpty(stdout))
            {
                message += "|||||Output:" + stdout.Replace(Environment.NewLine, "|||||");
            }
            
            return message;
        }
        

        /// <summary>
        /// Checks if the Process has exited.
        /// </summary>
        /// <param name="pid"></param>
        /// <returns></returns>
        public bool IsProcessRunning(int pid)
        {
            // Only the numeric id is compared, so any process now holding that id counts as
            // running. Each call takes a new snapshot of every process.
            foreach (Process proc in Process.GetProcesses())
            {
                if (proc.Id == pid)
                {
                    return true;
                }
            }
            return false;
        }       

        public static ManagementTaskMaintenance Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Single utility functionCall to create an array for the final sendStatus.
        /// </summary>
        protected ArrayList CreateActivityResultData(string targetIP, string username, string statusCode, string description)
        {
            string errorCode = null;
            ArrayList cmdResultArray = new ArrayList();

            // Only the exact string "0" counts as success; statusCode must not be null here.
            if (statusCode.Equals("0"))
            {
                errorCode = RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS;
            }
            else
            {
                errorCode = RemoteExecutionTaskKeys.T_ACTIVITY_FAILED;
            }
            if (logger.IsDebugEnabled) logger.DebugFormat("CreateActivityResultData(\"{0}\", \"{1}\", \"{2}\")", targetIP, statusCode + "/" + errorCode, description);

            T_ActivityResult2 activityResult = new T_ActivityResult2();
            activityResult.DeviceURI = targetIP;

            //If no user is passed, then this will be System activity so set accordingly.
            if (String.IsNullOrEmpty(username))
            {
                username = RemoteExecutionTaskKeys.LOCAL_SYSTEM;
            }

            activityResult.Username = username;
            activityResult.Status = statusCode;
            activityResult.Message = description;
            // The returned list always holds exactly this one entry.
            cmdResultArray.Add(activityResult);
            return cmdResultArray;
        }

        /// <summary>
        /// Generate the TaskResult to be returned to the server.
        /// </summary>
        /// <param name="activityResultList">The activity results of the task</param>
        /// <param name="taskID">The current task id</param>
        /// <returns></returns>
        public virtual T_RemoteExecutionTaskResult GenerateTaskResult(ArrayList activityResultList, int taskID)
        {
            T_RemoteExecutionTaskResult taskResult = new T_RemoteExecutionTaskResult();
            taskResult.RemoteExecutionTaskID = taskID;
            // The task is always marked completed; success or failure travels in each activity's
            // status.
            taskResult.Status = RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED;
            taskResult.StatusMessage = RemoteExecutionTaskKeys.EMPTY_MESSAGE;
            taskResult.DeviceResults = null;

            // For an empty list, DeviceResults stays null. Otherwise the list is copied into a
            // T_ActivityResult2 array, which throws InvalidCastException if any element has
            // another type.
            if (activityResultList.Count != 0)
            {
                activityResultList.ToArray(typeof(T_ActivityResult2));
                taskResult.DeviceResults = (T_ActivityResult2[])activityResultList.ToArray(typeof(T_ActivityResult2));
            }
            return taskResult;
        }

        /// <summary>
        /// Generates the DTOResponse for the TaskResult and then submits to DataSender for delivery to server.
        /// </summary>
        private void SendDeviceResult(T_RemoteExecutionTaskResult taskResult, int taskID)
        {
            //Create a TaskResult for each DeviceResult
            DTOResponse response = new DTOResponse(new T_RemoteExecutionTaskResult[] { taskResult }, taskID);
            // Wraps a one-element result array and passes it, with the task id, to the DataSender
            // singleton.
            DataSender.getInstance().EnqueueForSubmit(response, taskID);
        }
    }
}
