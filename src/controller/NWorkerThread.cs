/*
 * Runs one dedicated thread that waits on an auto-reset event until the pool hands it a DTORequest
 * through ProcessRequest. It then loads a module by DLL and class name, executes it and
 * post-processes the response. For scan-task responses it computes thresholds and walks a chain of
 * checks (retry budgets, target states, downtime, pre-retry, state change, SH count per interval)
 * that decides whether Selfheal runs, and sets the request's Submit flag and scan interval. When
 * Submit is true, the response is enqueued with DataSender. The finally block then releases the
 * request, marks the worker idle and notifies the pool; mRequest and idle are shared between the
 * calling thread and the worker thread.
 */
using System;
using System.Runtime.Remoting;
using dradaria.agent.framework;
using System.Threading;
using dradaria.agent.factory;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.Selfhealing;
using dradaria.agent.framework.rpc;
using QTaskScheduler;
using dradaria.agent.framework.util;

namespace dradaria.agent.controller
{
    /// <summary>
    /// Class NWorkerThread, represents a worker thread in the thread pool. Each worker thread has one Request object and works exclusively on it.
    /// </summary>
    public class NWorkerThread
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NWorkerThread)));

        private Thread mThread;
        /// <summary>
        /// True means ProcessRequest accepts a new request. It is set false on acceptance and set
        /// true again in Execute's finally block.
        /// </summary>
        private bool idle = true;
        /// <summary>
        /// Created unsignalled, so Execute blocks until ProcessRequest calls Set; each Set releases
        /// one wait and then resets itself.
        /// </summary>
        private AutoResetEvent mEvent;
        private NThreadPool mThreadPool;
        private string mId;
        /// <summary>
        /// Stays assigned after the task finishes, so getObjectInfo keeps reporting the last
        /// request while the worker is idle.
        /// </summary>
        private DTORequest mRequest;
        private DateTime startTime;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NWorkerThread"/> class.
        /// </summary>
        /// <param name="workerId">The Thread'd id.</param>
        /// <param name="pThreadPool">An object of the parent pool.</param>  
        public NWorkerThread(string workerId, NThreadPool pThreadPool)
        {
            
            mId = workerId;
            mThreadPool = pThreadPool;
            // mEvent is assigned before Start is called, because Execute reads it as soon as the
            // thread runs.
            mThread = new Thread(new ThreadStart(Execute));
            mEvent = new AutoResetEvent(false);
            idle = true;
            mThread.Start();      
            
        }

        /// <summary>
        /// Gets the id.
        /// </summary>
        /// <returns>Id.</returns>
        public string getId()
        {
            return mId;
        }

        /// <summary>
        /// Process the request irrespective of the task's scan time.
        /// </summary>
        /// <param name="pRequest">Request Object.</param>
        /// <returns>True/False</returns>
        public bool ProcessRequest(DTORequest pRequest)
        {
            if (Logger.IsDebugEnabled) Logger.Debug("NWorkerThread.ProcessRequest() : Begin");
            
            bool resp = false;
            // A busy worker returns false and leaves the request untouched, so the caller has to
            // offer it elsewhere.
            if (idle)
            {
                idle = false;//Set it false - incase ProcessRequest() is being called by a different thread - to avoid duplicate tasks
                if (Logger.IsDebugEnabled) Logger.DebugFormat("Set thread {0} status to \"Busy\".", mId);
                // The request is fully prepared, with scan status and worker id set, before the
                // event is signalled, so the worker thread reads a complete request when it wakes.
                mRequest = pRequest;
                mRequest.setScanStatus(true);
                mRequest.setWorkerId(mId);

                if (Logger.IsDebugEnabled)
                {
                    string taskId = mRequest.TaskID.ToString() + mRequest.getSufStr();
                    Logger.DebugFormat("Set task {0} scanInProgress to true. Thread id = {1}.", taskId, mId);
                    Logger.DebugFormat("Task {0} is now in process. Thread id = {1}.", taskId, mId);
                }
                
                mEvent.Set();
                resp = true;
            }
            if (Logger.IsDebugEnabled) Logger.Debug("NWorkerThread.ProcessRequest() : End");
            return resp;
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            if (mThread != null)
            {
                // Abort raises a ThreadAbortException on the worker thread. The catch blocks in
                // Execute log it, but the runtime rethrows it after each catch, so the loop ends.
                mThread.Abort();
            }
            
        }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        private void Execute()
        {
            // WaitAll on a one-element array behaves like waiting on mEvent alone.
            WaitHandle[] handle = new WaitHandle[1];
            handle[0] = mEvent;
            
            // The outer try keeps an exception thrown from the finally block from ending the
            // thread; the loop then goes back to waiting.
            while (true)
            {
                try    
                {
                    //Event Logging
                    string taskId = "";

                    DTOResponse dtoResponse = null;
                    try
                    {
                        WaitHandle.WaitAll(handle);
                        idle = false;

                        // The task id joins TaskID and its suffix, for example TaskID 42 with
                        // suffix "x" gives "42x"; it is used in every log line and as the submit
                        // key.
                        taskId = mRequest.TaskID.ToString() + mRequest.getSufStr();

                        startTime = DateTime.Now;
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("-#1- Starting to work on task {0}. thread id: {1}", taskId, mId);

                        string classname = mRequest.ImplementationClassName;

                        if (Logger.IsDebugEnabled) Logger.DebugFormat("-#2- Getting a module instance to run the task {0}.", taskId);
                        // A failure to load the module lands in the catch below, so nothing is
                        // submitted, but the finally block still releases the request.
                        NBaseModule Module = InstanceFactory.GetInstanceOfClass(mRequest.DLLName, classname);
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("-#3- Starting to run the task {0}.", taskId);

                        // A null response skips all post-processing and submission.
                        dtoResponse = Module.Execute(mRequest);

                        if (Logger.IsDebugEnabled) Logger.DebugFormat("-#4- Scan completed for the task {0}.", taskId);

                        if (dtoResponse != null)//conditions can import to work go here - Selfheal is one of them
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.Debug("Enqueue task: " + taskId);
                                Logger.DebugFormat("TaskID: {0}, TaskType = {1}", taskId, dtoResponse.getTaskType());
                            }

                            // Only scan-task responses go through the threshold and SH chain;
                            // other responses reach the Submit check with whatever Submit value
                            // the request already holds.
                            if (dtoResponse.getTaskType() == DTOResponse.TYPE_SCAN_TASK)  //Selfhealing
                            {
                                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0} inside scan task", taskId);

                                CalculateThreshold(dtoResponse);
                                LogSHParameters();
                                // CheckScanInterval runs before the state checks, so a used-up
                                // retry budget restores the actual interval and sets Submit first;
                                // later checks can still change Submit.
                                CheckScanInterval();

                                // Returns false both when the device is under downtime and when
                                // the current state matches no target state; either way Submit is
                                // forced true.
                                if (DeviceState_IsInTargetStateList())
                                {
                                    if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0} inside SH, IsInTargetStateList()", taskId);

                                    // For example, with MaxPreRetries 3 the first three qualifying
                                    // scans take the pre-retry path with Submit false, and the
                                    // fourth reaches IsSHrequired.
                                    if (!IsPreRetryInProcess())
                                    {
                                        if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0} inside SH, !IsPreRetryInProcess()", taskId);
                                        // On the Selfheal path this method does not set Submit
                                        // itself. When a global downtime is set, Selfheal is
                                        // skipped and the response is submitted instead.
                                        if (IsSHrequired(dtoResponse))
                                        {
                                            if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0} inside SH, IsSHrequired()", taskId);
                                            if(!DownTimeHandler.Instance.IsDownTimeSet())
                                                Selfheal(dtoResponse);
                                            else
                                                Log_and_SetSubmit_Now("IsSHrequired");
                                        }
                                    }
                                }
                                else
                                {
                                    Log_and_SetSubmit_Now("DeviceState_IsInTargetStateList");
                                }                                
                            }

                            // Submitting resets the retry counters and the remediation flag, and
                            // copies CurrentState into LastState, so the next scan's IsSHrequired
                            // compares against the state just reported.
                            if (mRequest.Submit)
                            {
                                mRequest.PretRetryCount = 0;
                                mRequest.PostRetryCount = 0; 
                                mRequest.RemediationInProgress = false;
                                mRequest.LastState = mRequest.CurrentState;
                                DataSender.getInstance().EnqueueForSubmit(dtoResponse, taskId);
                                // SelfhealStatus is cleared only after the response has been
                                // enqueued.
                                mRequest.SelfhealStatus = null; //reset SelfhealStatus
                            }
                            else
                            {
                                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0} EnqueueForSubmit is Skipped", taskId);
                            }
                        }

                        Module = null;
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and swallowed here so the finally block can release
                        // the request and return the worker to idle.
                        if (Logger.IsErrorEnabled) Logger.ErrorFormat("Error occured for task:{0} Exception: {1} ", taskId, ex);
                    }
                    finally
                    {
                        // For scheduler-based requests, scan status and worker id are cleared and
                        // the trigger group named by TaskID is resumed so it can fire again. Other
                        // requests record completion and scan time history.
                        if ( mRequest.IsQSchedulerBased)
                        {
                            mRequest.setScanStatus(false);
                            mRequest.setWorkerId("");
                            QuartzExtended.Instance.Scheduler.ResumeTriggerGroup(mRequest.TaskID.ToString());
                        }
                        else
                        {
                            mRequest.scanCompleted();
                            mRequest.UpdateScanTimeHistory();
                        }

                        

                        if (Logger.IsDebugEnabled) Logger.DebugFormat("-#5- Set task {0} scanInProgress to false.", taskId);
                        // idle is set true before workCompleteNotification, so the pool can give
                        // this worker a new request from within the notification.
                        idle = true;

                        // Computed from ticks; for example, a start at 10:00:00 and an end at
                        // 10:00:02.5 gives 2.5 seconds.
                        TimeSpan duration = new System.TimeSpan(DateTime.Now.Ticks - startTime.Ticks);

                        //If invoked for ExecuteNow, we are removing from the running queue as no schedulers are running for this.
                        mThreadPool.workCompleteNotification(this);

                        if (Logger.IsDebugEnabled) Logger.Debug("-#6- Work completed for thread id= " + mId + " duration (s)= " + duration.TotalSeconds);
                    }
                }
                catch (Exception ex)
                {
                    if (Logger.IsFatalEnabled) Logger.Fatal("An error caught in NWorkerThread.Exectue().", ex);
                }
            }

        }


        #region "Helper methods"        

        /// <summary>
        /// Forces Submit true so the response is sent without SH. The same message is logged for
        /// both callers, with CurrentCheckName telling them apart.
        /// </summary>
        private void Log_and_SetSubmit_Now(string CurrentCheckName)
        {
            if (Logger.IsDebugEnabled)
                Logger.DebugFormat("TaskID: {0} : {1}: DeviceOnDowntime OR StateNotInSHStates, skip the Selfhealing process", mRequest.TaskID, CurrentCheckName);
            mRequest.Submit = true; //Update Server
        }

        /// <summary>
        /// Writes the retry and SH settings only when debug logging is enabled; request state is
        /// not changed.
        /// </summary>
        private void LogSHParameters()
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("TaskID: {0}, PreRetryEnabled = {1}", mRequest.TaskID, mRequest.PreRetryEnabled);
                Logger.DebugFormat("TaskID: {0}, PretRetryCount = {1}", mRequest.TaskID, mRequest.PretRetryCount);
                Logger.DebugFormat("TaskID: {0}, MaxPreRetries = {1}", mRequest.TaskID, mRequest.MaxPreRetries);
                Logger.DebugFormat("TaskID: {0}, SHenabled = {1}", mRequest.TaskID, mRequest.SHenabled);
                Logger.DebugFormat("TaskID: {0}, SHCurrentCount = {1}", mRequest.TaskID, mRequest.SHCurrentCount);
                Logger.DebugFormat("TaskID: {0}, SHMaxCount = {1}", mRequest.TaskID, mRequest.SHMaxCount);
                Logger.DebugFormat("TaskID: {0}, RemediationInProgress = {1}", mRequest.TaskID, mRequest.RemediationInProgress);
                Logger.DebugFormat("TaskID: {0}, PostRetryCount = {1}", mRequest.TaskID, mRequest.PostRetryCount);
                Logger.DebugFormat("TaskID: {0}, MaxPostRetries = {1}", mRequest.TaskID, mRequest.MaxPostRetries);
            }
        }
        
        /// <summary>
        /// Gets obj's info.
        /// </summary>
        /// <returns>It is a string containing PID, task status, current task id, etc..., </returns>
        public string getObjectInfo()
        {
            // Stays empty until the first request is accepted. After that it describes the last
            // request, and IsExecutingTask reflects !idle.
            string data = "";

            if (mRequest != null)
            {
                
                data = string.Format("ManagedThreadId: {0}\r\nThreadState: {1}\r\nPriority {2}\r\nIsAlive: {3}\r\nIsBackground: {4}" +
                    "\r\nIsThreadPoolThread: {5}\r\nWorkerThreadId: {6}\r\nTaskId: {7}\r\nIsExecutingTask: {8}\r\nStartTime: {9}", mThread.ManagedThreadId, mThread.ThreadState, 
                    mThread.Priority, mThread.IsAlive, mThread.IsBackground, mThread.IsThreadPoolThread, mId, ((mRequest.TaskID.ToString()) + (mRequest.getSufStr())) , !idle, startTime);
            }

            return data;
        }

        #endregion   
    



        /// <summary>
        /// Calculate Threshold
        /// </summary>
        /// <param name="dtoResponse"></param>
        private void CalculateThreshold(DTOResponse dtoResponse)
        {
            if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}: threadId :{1} CalculateThreshold() ", mRequest.TaskID.ToString(), this.getId());

            // A new ThresholdEngine is created for each response and processes the request and
            // response together.
            ThresholdEngine tEngine = new ThresholdEngine();
            tEngine.ProcessCooked(mRequest, dtoResponse);
        }



        public void Selfheal(DTOResponse dtoResponse)
        {
            if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}: threadId :{1}  Selfheal()", mRequest.TaskID.ToString(), this.getId());
            // A new Remediate is created for each call and receives both the request and the
            // response.
            Remediate remediate = new Remediate();
            remediate.LaunchHealing(mRequest, dtoResponse);
        }

        private bool IsPreRetryInProcess()
        {
            // All three conditions must hold, so MaxPreRetries 0 or a disabled pre-retry means no
            // pre-retry at all.
            if (mRequest.PreRetryEnabled && mRequest.MaxPreRetries > 0 && mRequest.PretRetryCount < mRequest.MaxPreRetries)
            {
                mRequest.PretRetryCount++;
                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskId: {0}, Pre re-try count = {1}", mRequest.TaskID, mRequest.PretRetryCount);
                // PreRetryInterval stays in force until the budget runs out, when
                // CheckScanInterval or a later check restores ActualScanInterval.
                mRequest.setScanInterval(mRequest.PreRetryInterval);
                mRequest.Submit = false;
                return true;
            }

            return false;
        }

        private bool DeviceState_IsInTargetStateList()
        {
            // Under downtime it returns false without touching the interval or Submit; the caller
            // then sets Submit.
            if (IsDeviceUnderDowntime()) return false;

            // A null list also returns false without resetting the interval, and the caller forces
            // Submit.
            if (mRequest.SHTargetStates == null)
            {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, SH target state(s) is empty", mRequest.TaskID.ToString());
                return false;
            }
            
            int iState;
            foreach (string sState in mRequest.SHTargetStates)
            {
                iState = -1;
                // Entries that do not parse are logged and skipped; for example, with {"x","3"}
                // and current state 3, the second entry matches.
                if (int.TryParse(sState, out iState))
                {
                    // A match is either the exact state or both states being in the
                    // misconfiguration group checked by ValidateForMisconfigState.
                    if (iState == mRequest.CurrentState || ValidateForMisconfigState(mRequest.CurrentState, iState))
                    {
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, Current state:{1} is in the list of SH target states", mRequest.TaskID.ToString(), mRequest.CurrentState.ToString());
                        return true;//Exit the loop
                    }
                }
                else
                {
                    Logger.WarnFormat("TaskID: {0},IsInTargetStateList(): Unable to parse the SHState", mRequest.TaskID);
                }
            }
        
            // Reached when no entry matches, including an empty list. The actual interval is
            // restored and the response is submitted.
            mRequest.setScanInterval(mRequest.ActualScanInterval);
            mRequest.Submit = true;

            if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, Current state:{1} is not in the list of SH target states", mRequest.TaskID.ToString(), mRequest.CurrentState.ToString());
            return false;
        }

        private bool IsDeviceUnderDowntime()
        {
            if (mRequest.DeviceUnderDownTime)
            {
                Logger.WarnFormat("TaskID: {0}, CheckDeviceUnderDowntime(): Return TRUE", mRequest.TaskID);
                return true;
            }
            return false;
        }
     
        /// <summary>
        /// Returns true only when both the target and the current state are among MisConfigured,
        /// UnableToConnect and Unknown. For example, target Unknown with current UnableToConnect is
        /// true, while target MisConfigured with any state outside the group is false.
        /// </summary>
        private bool ValidateForMisconfigState(int _CurrentState, int iState)
        {
            switch (iState)
            {
                case (int)Constant.eCategoryState.MisConfigured:
                case (int)Constant.eCategoryState.UnableToConnect:
                case (int)Constant.eCategoryState.Unknown:
                    switch (_CurrentState)
                    {
                        case (int)Constant.eCategoryState.MisConfigured:
                        case (int)Constant.eCategoryState.UnableToConnect:
                        case (int)Constant.eCategoryState.Unknown:
                            if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, IsSHEnabledForMisconfigState(): True", mRequest.TaskID.ToString());
                            return true;
                        default:
                            return false;
                    }
                default:
                    return false;
            }
        }

        private bool IsSHrequired(DTOResponse dtoResponse)
        {
            // SH is considered only on a state change. An unchanged state restores the actual
            // interval, clears the status and submits.
            if (mRequest.CurrentState != mRequest.LastState)
            {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, Last reported state is not matching with current state", mRequest.TaskID);

                // When SH is disabled it returns false and leaves Submit as the earlier checks set
                // it.
                if (!mRequest.SHenabled)
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, SH is not enabled", mRequest.TaskID);
                    return false;//Ended here, go to RPC
                }

                //Check if SHMaxCount per SHMaxCountInterval is reached
                if (!IsMaxSHperIntervalReach(ref dtoResponse))
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, MaxSHperInterval is not Reached ", mRequest.TaskID);
                    // True only when the per-interval limit is not reached. When it is reached,
                    // IsMaxSHperIntervalReach has already set Submit and the status, and the
                    // method falls through to false.
                    return true;
                    //call remediate from outside IsSHrequired()
                }
            }
            else
            {
                //last reported state = current state                
                mRequest.setScanInterval(mRequest.ActualScanInterval);
                mRequest.SelfhealStatus = null;
                mRequest.Submit = true;

                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, Last reported state =  current state skipp the Selfheal", mRequest.TaskID);
            }
            return false;

        }        

        //Utilize SH Parameters: SHCurrentCount, SHMaxCount, SHMaxCountInterval
        private bool IsMaxSHperIntervalReach(ref DTOResponse dtoResponse )
        {
            try
            {
                // Without a batch start time the limit never applies and SH is allowed.
                if (mRequest.SHBatchStartTm != null)
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, IsMaxSHperIntervalReach() Validating..........", mRequest.TaskID);

                    DateTime now = DateTime.Now;
                    TimeSpan SHTmDiff = now.Subtract(mRequest.SHBatchStartTm.Value);

                    if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, SHCurrentCount = {1}, SHMaxCount = {2}, RemediationInProgress = {3}. ", mRequest.TaskID, mRequest.SHCurrentCount, mRequest.SHMaxCount, mRequest.RemediationInProgress);

                    // The limit applies only once the count reaches the maximum and no remediation
                    // is in progress.
                    if (mRequest.SHCurrentCount >= mRequest.SHMaxCount && !mRequest.RemediationInProgress)
                    {
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, SHTmDiff.TotalSeconds = {1}, mRequest.SHMaxCountInterval = {2} ", mRequest.TaskID, SHTmDiff.TotalSeconds, mRequest.SHMaxCountInterval);

                        // For example, with SHMaxCount 3 and an interval of 600 seconds, a count
                        // of 3 at 200 seconds after batch start blocks SH; at 700 seconds it is
                        // allowed.
                        if (SHTmDiff.TotalSeconds < mRequest.SHMaxCountInterval)
                        {
                            // The max-reached status is attached to the first data element and
                            // written back into the response with Tdata_2_TdataWithState.
                            T_DataWithState[] data = dtoResponse.GetDataWithState();
                            T_DataWithState _data = data[0];                            

                            T_SelfHealStatus _shStatus = new T_SelfHealStatus();
                            _shStatus.Message = "Max Selfheal count: " + mRequest.SHMaxCount.ToString() + " per " + mRequest.SHMaxCountInterval.ToString() + "seconds is reached. First SH start time:" + mRequest.SHBatchStartTm.ToString();
                            _shStatus.SelfHealStatus = RemediationKeys.SH_MAXRETRIESREACHED;
                            _shStatus.NumberOfRetries = mRequest.SHCurrentCount;
                            _shStatus.SelfHealType = mRequest.SHType;
                            // The detail is the service name for "restartservice"; for any other
                            // type it is the selected script.
                            _shStatus.SelfHealTypeDetail = mRequest.SHType == "restartservice" ? mRequest.SHServiceName : mRequest.SHSelectedScript;

                            _data.SelfHealing = _shStatus;

                            dtoResponse.Tdata_2_TdataWithState(_data);

                            if (Logger.IsWarnEnabled) Logger.WarnFormat("TaskID: {0}, Max Selfheal count: {1} per {2} seconds is reached. First SH start time:{3}", mRequest.TaskID, mRequest.SHMaxCount.ToString(), mRequest.SHMaxCountInterval.ToString(), mRequest.SHBatchStartTm.ToString());
                            mRequest.Submit = true;

                            return true;
                        }
                    }
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, IsMaxSHperIntervalReach() Validation completed..........", mRequest.TaskID);
                }
            }
            catch (Exception ex)
            {
                // An exception makes the method return false, which the caller treats as SH being
                // allowed.
                if (Logger.IsErrorEnabled) Logger.ErrorFormat("TaskID: {0} IsMaxSHperIntervalReach() encountered an exception {1} ", mRequest.TaskID, ex);
            }
            return false;
        }

        private void CheckScanInterval()
        {
            // Resets in two cases: pre-retries used up while SH is disabled, or post-retries used
            // up while SH is enabled. For example, MaxPostRetries 2 with PostRetryCount 2 and SH
            // enabled resets; a maximum of 0 never triggers.
            if ((mRequest.MaxPreRetries > 0 && mRequest.MaxPreRetries <= mRequest.PretRetryCount && !mRequest.SHenabled) ||
                    (mRequest.MaxPostRetries > 0 && mRequest.MaxPostRetries <= mRequest.PostRetryCount && mRequest.SHenabled))
            {
                if (Logger.IsWarnEnabled) Logger.WarnFormat("TaskID: {0}, Reset the scan interval to actual task scan interval", mRequest.TaskID.ToString());
                mRequest.setScanInterval(mRequest.ActualScanInterval);
                mRequest.SelfhealStatus = null;
                mRequest.Submit = true;
            }

        }
    }
}
