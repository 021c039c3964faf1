/*
 * Keeps the agent's remote execution and management tasks in step with the server and hands them
 * to worker threads or the Quartz scheduler. Session, XMPP and check-config events call
 * UpdateTasks, which only enqueues a request on updateTasksThread. That thread runs
 * ExecuteUpdateTasks, which fetches task lists through ServerProxy and, for each task, stores it
 * in mTaskTable, sends it straight to a worker, or marks it for deletion. ProcessTasks then walks
 * the table, scheduling timed tasks with QSchedulerUtil and removing deleted ones. When a Quartz
 * trigger fires, UpdateFromQTrigger pauses that job's trigger group and passes the request to a
 * worker. Every read or write of mTaskTable inside the class happens under lock(mTaskTable).
 */
using System;
using System.Collections;
using QTaskScheduler;
using dradaria.agent.framework;
using dradaria.agent.factory;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using log4net;
using System.Collections.Generic;


namespace dradaria.agent.controller 
{
    public class RemoteTaskHandler 
	{
		/// <summary>
		/// Selects which lists ExecuteUpdateTasks refetches. All runs both the remote execution
		/// update and the management update, while RemoteTunnel matches neither branch there and so
		/// fetches nothing.
		/// </summary>
		public enum RealtimeTaskType
		{
			RemoteTunnel = 0,
			RemoteExecutionTask = 1,
			ManagementTask = 2,
			All = 3
		}
		private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(RemoteTaskHandler)));
		/// <summary>
		/// Shared pool supplied by the caller; SendToNWorkerThread draws one worker from it per
		/// request.
		/// </summary>
		private NThreadPool mThreadPool;
		private TriggeredThreadUsingDelegates updateTasksThread;
		/// <summary>
		/// Passed to the server proxy on each remote execution fetch. It turns false only after a
		/// fetch in which every task was handled without an exception, so a null list or a failed
		/// task keeps it true for the next fetch.
		/// </summary>
		protected bool mIsStartUp = true;
		/// <summary>
		/// Same rule as mIsStartUp, but for management task fetches.
		/// </summary>
		protected bool mIsStartUp_ManagementTask = true;
		/// <summary>
		/// Keyed by TaskID as a string, with DTORequest values. It holds tasks waiting to be
		/// scheduled, remote-control tasks sent straight to workers, and delete markers for tasks
		/// no longer in the table.
		/// </summary>
		private Hashtable mTaskTable = new Hashtable(); //Hashtable<String, TaskParameter> 

		public RemoteTaskHandler(NThreadPool pThreadPool)
		{
			this.mThreadPool = pThreadPool;

			// ExecuteUpdateTasks is wired as this thread's ExecuteTask handler and UpdateTasks
			// feeds it through Enqueue, so the event handlers below return without doing the
			// server fetch themselves.
			this.updateTasksThread = new TriggeredThreadUsingDelegates("Remote TH Update Tasks");
			this.updateTasksThread.Logger = logger;
			this.updateTasksThread.ExecuteTask += new ExecuteTaskDelegate(ExecuteUpdateTasks);

			StatusMachine.Instance.NewSessionIdReceived += new NewSessionIdReceivedEventHandler(
				NewSessionIdReceived);
			dradaria.agent.framework.xmpp.HttpBindClient.Instance.XmppUpdate +=
                new dradaria.agent.framework.xmpp.HttpBindClient.XmppUpdateHandler(OnXmppUpdate);
			CheckConfigAdapter.Instance.NewCheckConfigDataReceived +=
                new CheckConfigAdapter.NewCheckConfigDataReceivedEventHandler(
                OnNewCheckConfigDataReceived);
		}

		~RemoteTaskHandler()
		{
			StatusMachine.Instance.NewSessionIdReceived -= new NewSessionIdReceivedEventHandler(
				NewSessionIdReceived);
			dradaria.agent.framework.xmpp.HttpBindClient.Instance.XmppUpdate -=
				new dradaria.agent.framework.xmpp.HttpBindClient.XmppUpdateHandler(OnXmppUpdate);
		}

		/// <summary>
		/// Reacts only to ManagementTask entries and ignores every other config type. Each
		/// ManagementTask entry in the array queues its own update, so a repeated entry queues two.
		/// </summary>
		private void OnNewCheckConfigDataReceived(CheckConfigAdapter.ConfigType[] configTypes, bool isXMPP)
		{
			if (logger.IsInfoEnabled)
			{
				logger.Info("OnNewCheckConfigDataReceived - begin");
			}
			foreach (CheckConfigAdapter.ConfigType configType in configTypes)
			{
                if (configType == CheckConfigAdapter.ConfigType.ManagementTask)
                {
                    UpdateTasks(RemoteTaskHandler.RealtimeTaskType.ManagementTask, isXMPP);
                }
			}
			if (logger.IsInfoEnabled)
			{
				logger.Info("OnNewCheckConfigDataReceived - end");
			}

		}

		public void ProcessTasks()
		{
			lock (mTaskTable)
			{
				// Works on a copy of the values so that entries can be removed inside the loop;
				// removing from a Hashtable while enumerating its Values would throw
				// InvalidOperationException.
				DTORequest [] requests = new DTORequest[this.mTaskTable.Values.Count];
				this.mTaskTable.Values.CopyTo(requests,0);
				foreach(DTORequest request in requests)
				{
					try
					{
						Int32 taskID = request.TaskID;
						
						// Delete all flagged tasks (this is from the management task update sent from server)
						if (request.isFlaggedForDeletion())
						{
							try
							{
								// The table entry for this id is the request itself, since both
								// update methods store requests under their own TaskID. Its Quartz
								// job is removed before the module cleans up.
								DTORequest existTask = (DTORequest) this.mTaskTable[taskID.ToString()];
								this.mTaskTable.Remove(taskID.ToString());
								QSchedulerUtil.RemoveTaskFromQSchedule(request, Keys.Q_REMOTEEXECUTION_TASK);
								TaskCleanUp(existTask);
								continue;
							}
							catch(Exception x)
							{
								if (logger.IsErrorEnabled) 
								{
									logger.ErrorFormat("TaskiD: {0}, Failed to remove invalid execution task from queue. Exception: {1} ", taskID, x);
								}
								continue;
							}
						}

						// prevent the same task from being scanned again while it is being scanned,
						// e.g. when it schedule interval has elapsed before its previous scan has completed
						if (!(request.ScanInProgress()))
						{
		                    // Remote-control requests are not removed from the table, so each
		                    // later call sends them to a worker again unless a scan is still in
		                    // progress.
		                    if (ExecuteImmediate(request))
		                    {
		                        SendToNWorkerThread(request, "ProcessTasks()");
		                    }
		                    else
							{
								// Only a successful add removes the entry; a false result leaves
								// it in the table, and the next call tries again.
								if (QSchedulerUtil.AddTask2QSchedule(request, Keys.Q_REMOTEEXECUTION_TASK))
								{
									this.mTaskTable.Remove(taskID.ToString());
								}

							}
						}
					}
					catch (Exception e) 
					{
						// Resets the request's scan status so that a failure here does not leave
						// it marked as scanning.
						request.setScanStatus(false);

						if (logger.IsErrorEnabled) 
						{
							logger.Error(e,e);
						}
					}
				}
				requests = null;
			}

		}


		/// <summary>
		/// Returns true when the request has at least one schedule and its RemoteExecutionType
		/// parameter equals "remotecontrol", ignoring case. The test does not depend on the
		/// schedule, so zero schedules give false and the first iteration decides otherwise. A
		/// missing parameter casts to null and makes Equals throw; each caller's catch block
		/// handles that.
		/// </summary>
		private bool ExecuteImmediate(DTORequest request)
		{
			foreach(DTO_Request_Schedule reqSchedule in request.Schedules)
			{
				if (((string)request.getTaskParameter()["RemoteExecutionType"]).Equals("remotecontrol", StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}
        
		/// <summary>
		/// Refetches every task list only when a new HTTPS session id arrives while the agent is
		/// Ready or RecoverFailed. Other proxy types or states are logged and ignored.
		/// </summary>
		private void NewSessionIdReceived(object sender, ServerProxyType ProxyType)
		{
			if (logger.IsInfoEnabled) {
				logger.InfoFormat(
					"NewSessionIdRecieved: StatusMachine.Instance.Status={0}, ProxyType={1}",
					StatusMachine.Instance.Status.ToString(),
					ProxyType.ToString());
			}

			if (StatusMachine.Instance.Status == AgentStatus.Ready ||
				StatusMachine.Instance.Status == AgentStatus.RecoverFailed)
			{
				if (ProxyType == ServerProxyType.HTTPS)
				{
					UpdateTasks(RealtimeTaskType.All, false);
				}
			}
		}

		
		#region Start, Stop 

		/// <summary>
		/// The update thread starts before the Quartz scheduler. A failure in either is logged and
		/// rethrown, and a scheduler failure leaves the thread already started.
		/// </summary>
		public void Start()
		{
            if (logger.IsWarnEnabled)
            {
                logger.Warn("TaskHandler.Start() begin");
            }

            try
            {
                updateTasksThread.Start();
                StartQuartzScheduler();
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Failed starting the RemoteTaskHandler's ThriggeredThreadUsingDelegates: " + ex);
                }
                throw;
            }

            if (logger.IsWarnEnabled)
            {
                logger.Warn("TaskHandler.Start() end");
            }
		}
		/// <summary>
		/// Stops in the same order as Start with no exception handling, so a failure while stopping
		/// the thread skips StopQuartzScheduler.
		/// </summary>
		public void Stop()
		{
            if (logger.IsWarnEnabled)
            {
                logger.Warn("TaskHandler.Stop() begin");
            }

            updateTasksThread.Stop();
            StopQuartzScheduler();

            if (logger.IsWarnEnabled)
            {
                logger.Warn("TaskHandler.Stop() end");
            }

		}

		#endregion //End of Start, Stop

		#region UpdateTask

		public void UpdateTasks(RemoteTaskHandler.RealtimeTaskType taskType, bool isXmpp)
		{
			if (logger.IsInfoEnabled)
			{
				logger.InfoFormat("UpdateTasks(taskType={0}, isXmpp={1}) : Begin",
					taskType.ToString(), isXmpp.ToString());
			}

			// Packs the two arguments into an object array in the order that ExecuteUpdateTasks
			// unpacks them: type first, then the XMPP flag.
			this.updateTasksThread.Enqueue(new object[] {taskType, isXmpp});
			
			if (logger.IsDebugEnabled) 
			{
				logger.DebugFormat("RemoteTaskHandler.updateTasks(taskType={0}, isXmpp={1}) : End",
					taskType.ToString(), isXmpp.ToString());
			}
		}

		/// <summary>
		/// An item of {ManagementTask, false} runs only UpdateManagementTasks, while {All, true}
		/// runs both, with isXmpp reaching only the remote execution fetch. A null arg fails at the
		/// indexing inside the try blocks and so falls back to All and false. An arg that is not an
		/// object[] throws at the cast out of this method.
		/// </summary>
		private void ExecuteUpdateTasks(object arg)
		{
			object[] parms = (object[]) arg;
			RealtimeTaskType taskType;
			try
			{
				taskType = (RealtimeTaskType) parms[0];
			}
			catch (Exception ex)
			{
                if (logger.IsErrorEnabled)
				{
					logger.Error(
						"Error getting the taskType argument in ExecuteUpdateTasks(...): " + ex);
				}
				taskType = RealtimeTaskType.All;
			}
			bool isXmpp;
			try
			{
				isXmpp = (bool) parms[1];
			}
			catch (Exception ex)
			{
                if (logger.IsErrorEnabled)
				{
					logger.Error(
						"Error getting the isXmpp argument in ExecuteUpdateTasks(...): " + ex);
				}
				isXmpp = false;
			}

			if (logger.IsInfoEnabled) 
			{
				logger.InfoFormat("ExecuteUpdateTasks(taskType={0}, isXmpp={1}) : Begin",
					taskType.ToString(), isXmpp.ToString());
			}
            
			
			// Update Remote Execution Tasks
			if (taskType == RealtimeTaskType.RemoteExecutionTask ||
				taskType == RealtimeTaskType.All)
			{
                UpdateRemoteExecutionTasks(isXmpp);
			}

			// Update Management Tasks
			if (taskType == RealtimeTaskType.ManagementTask ||
				taskType == RealtimeTaskType.All)
			{
				UpdateManagementTasks();
			}

			if (logger.IsDebugEnabled)
			{
				logger.Debug("RemoteTaskHandler.ExecuteUpdateTasks : End");
			}
		}

		// For Remote Execution Task
		private void UpdateRemoteExecutionTasks(bool isXmpp)
		{
			if (logger.IsInfoEnabled)
			{
				logger.Info("UpdateRemoteExecutionTasks - begin");
			}

			ServerProxy proxy = ServerProxy.Instance;
			// The startup flag travels with the request. A null list skips all work and leaves the
			// flag set.
			T_RemoteExecutionTask [] remoteExecutionTaskList = 
				proxy.getRemoteExecutionTaskList(this.mIsStartUp, isXmpp);
			bool exeTaskSchedulerExceptionCaught = false;
			if (remoteExecutionTaskList != null)
			{
				lock(mTaskTable) {
					foreach (T_RemoteExecutionTask task in remoteExecutionTaskList) 
					{
						string taskStr = task.RemoteExecutionTaskID.ToString();
						try 
						{

							// The task is cast with 'as', so a task that is not a
							// T_RemoteExecutionTask2 reaches the builder as null. Any exception
							// from building lands in the catch below and marks this fetch as
							// failed.
							DTORequest request = DTORequestBuilder.BuildRemoteTaskRequest(task as T_RemoteExecutionTask2);

							string taskId = request.TaskID.ToString();

							if (logger.IsInfoEnabled) 
							{
								logger.Info("Received a Remote task: " + taskId);
							}

							// DTORequest objects with "Status" = "deleted" are tasks that have been deleted from the UI
							// and we just need to remove them from our Hashtable if they exist
							string taskStatus = (string) request.getTaskParameter()["Status"];
							
							// A delete for an id still in the table removes the entry and runs
							// module clean-up. For an id not in the table, the delete request
							// itself is stored flagged, so ProcessTasks later removes its Quartz
							// job. Tasks that ProcessTasks has already scheduled have left the
							// table, which is why their deletes take this flagged path. A missing
							// Status throws and is caught below.
							if (taskStatus.Equals("deleted", StringComparison.OrdinalIgnoreCase))
							{
								DTORequest existTask = (DTORequest) this.mTaskTable[taskId];
								if(existTask != null)
								{
									this.mTaskTable.Remove(taskId);
									TaskCleanUp(existTask);
									if (logger.IsInfoEnabled) 
									{
										logger.InfoFormat("Delete status received for TaskID: {0}  and it has been DELETED.", taskId);
									}
								}
									//Flag old task for deletion since QRemote hasn't returned yet
								else
								{
									request.setFlaggedForDeletion(true);
									this.mTaskTable[taskId] = request;
								}
							}
							else if (ExecuteImmediate(request))
							{
		                        SendToNWorkerThread(request, "ExecuteImmediate()");						    
							}
							else
							{
                                  // Stored or replaced by id, so a repeated id keeps only the
                                  // newest request.
                                  this.mTaskTable[taskId] = request;
							}
						}
						catch (Exception e) 
						{
                            if (logger.IsErrorEnabled)
                            {
                                logger.Error("Failed to add remote exe task: " + taskStr);
                            }
                            if (logger.IsErrorEnabled)
                            {
                                logger.Error(e);
                            }
                            // One failed task does not stop the loop over the rest of the list.
                            exeTaskSchedulerExceptionCaught = true;
						}
					}
				}
				if (!exeTaskSchedulerExceptionCaught)
				{
					this.mIsStartUp = false;
				}
			}
			if (logger.IsInfoEnabled)
			{
				logger.Info("UpdateRemoteExecutionTasks - end");
			}
		}

	    /// <summary>
	    /// Returns false when the pool has no worker to give or the worker rejects the request, and
	    /// logs a warning in both cases. Only UpdateFromQTrigger acts on the result; the other
	    /// callers ignore it.
	    /// </summary>
	    private bool SendToNWorkerThread(DTORequest request, string CallerName)
	    {
	        if (logger.IsInfoEnabled)
	        {
	            logger.InfoFormat("TaskID:{0} : {1}, Requesting thread to scan Remote Control.", 
	                request.TaskID, CallerName);
	        }

	        NWorkerThread worker = mThreadPool.getWorkerThread();
	        bool exeStatus = false;

	        if (worker != null)
	        {
	            exeStatus = worker.ProcessRequest(request);
	        }

	        if (!exeStatus)
	        {
	            logger.WarnFormat("TaskID:{0} : {1}, All Remote exe threads are busy, failed to scan task.", 
	                request.TaskID, CallerName);
	        }
	        return exeStatus;
	    }
	    //For Management Task
		private void UpdateManagementTasks()
		{
			if (logger.IsInfoEnabled)
			{
				logger.Info("UpdateManagementTasks - begin");
			}

			ServerProxy proxy = ServerProxy.Instance;
			bool taskSchedulerExceptionCaught = false;
			
			// Unlike the remote execution fetch, this one takes no XMPP flag.
			T_ManagementTask [] managementTaskList = proxy.GetManagementTasks(this.mIsStartUp_ManagementTask);

			if (managementTaskList !=null)
			{
				lock(mTaskTable)
				{
					foreach (T_ManagementTask task in managementTaskList) 
					{
						string taskId = task.TaskID.ToString();
						try 
						{
							DTORequest request = new DTORequest();
                            request = DTORequestBuilder.BuildManagementTaskRequest(task);
							string taskID = request.TaskID.ToString();

							// DTORequest objects with "Status" = "deleted" are tasks that have been deleted from the UI
							// and we just need to remove them from our HashTable
							string taskStatus = (string) request.getTaskParameter()["Status"];

							// Deletes follow the remote execution path: an existing entry is
							// removed, or a flagged marker is stored for ProcessTasks.
							if (taskStatus.Equals("deleted", StringComparison.OrdinalIgnoreCase))
							{
								DTORequest existTask = (DTORequest) this.mTaskTable[taskID];
								if(existTask != null) {
									this.mTaskTable.Remove(taskID);
									if (logger.IsInfoEnabled) {
										logger.InfoFormat("Delete status received for TaskID: {0}  and it has been DELETED.", taskID);
									}
								} else {
									request.setFlaggedForDeletion(true);
									this.mTaskTable[taskID] = request;
								}
							}
                            else if (ExecuteImmediate(request))
                            {
                                SendToNWorkerThread(request, "UpdateManagementTasks.ExecuteImmediate()");        
                            }
							else
							{
								this.mTaskTable[taskID] = request;
							}
						}
						catch (Exception e) 
						{
							if (logger.IsErrorEnabled) 
							{
								logger.Error("Failed to add remote exe task: " + taskId);
								logger.Error(e);
							}
							taskSchedulerExceptionCaught = true;
						}
					}
				}
				if (!taskSchedulerExceptionCaught)
				{
					this.mIsStartUp_ManagementTask = false;
				}
			}

            if (logger.IsDebugEnabled)
            {
                logger.Debug("UpdateManagementTasks - end");
            }
		}

		#endregion //End of UpdateTask
		
		//Called when cleaning up a task from the Hashtable data structure
		private void TaskCleanUp(DTORequest taskParameter)
		{	
			Hashtable table = taskParameter.getTaskParameter();

			Int32 taskID = taskParameter.TaskID;
			string className =  taskParameter.ImplementationClassName;

			// Loads the module named by the request's DLLName and ImplementationClassName through
			// InstanceFactory and calls its CleanUp with the request.
			NBaseModule mod = InstanceFactory.GetInstanceOfClass(taskParameter.DLLName,className);
			mod.CleanUp(taskParameter);
		}

		public Hashtable GetTaskTable()
		{
			// Returns the live Hashtable itself. This class guards it with lock(mTaskTable), so
			// outside readers need that same lock to see a consistent view.
			return this.mTaskTable;
		}

		private void OnXmppUpdate(string xmppMsg)
		{
			try
			{
				// Only a message containing the exact substring "<messageid>2</messageid>" queues
				// a remote execution refetch, with isXmpp true. Any other message is ignored, and
				// a null message throws inside the try and is only logged.
				if (xmppMsg.IndexOf("<messageid>2</messageid>") != -1)
				{
					if (logger.IsInfoEnabled)
					{
						logger.Info("Received a XmppUpdate for RemoteExecution");
					}
					this.UpdateTasks(RemoteTaskHandler.RealtimeTaskType.RemoteExecutionTask, true);
				}
			}
			catch(Exception e)
			{
				if (logger.IsErrorEnabled)
				{
					logger.Error("Caught exception in onXmppUpdate(): " + e);
				}
			}
		}

		#region Quartz Scheduling
		private void StartQuartzScheduler()
		{
			//Start with a listener to retrieve task scanning details
			QJobListener listener = new QJobListener();
			listener.NewTriggerReceived += 
				new QJobListener.NewTriggerReceivedEventHandler(UpdateFromQTrigger);

			//Start with adding an initial delay, sensor may start
			//around al ready started tasks
			logger.WarnFormat(
			    "StartQuartzScheduler: RemoteTaskHandlerStartDelayMinutes = {0}", 
			    ApplianceConfig.Instance.RemoteTaskHandlerStartDelayMinutes);
			// The delay is a whole number of minutes from config placed in the minutes slot of
			// TimeSpan(hours, minutes, seconds); a setting of 5 gives 00:05:00.
			QuartzExtended.Instance.StartSchedular(listener, new TimeSpan(0,
                ApplianceConfig.Instance.RemoteTaskHandlerStartDelayMinutes, 0));
		}

		private void UpdateFromQTrigger(Quartz.JobExecutionContext Context)
		{
            // Convernt JobExecutoinContext into a request object
            DTORequest request = Context.JobDetail.JobDataMap["request"] as DTORequest;

            // The job data must carry the DTORequest under the key "request". A missing value or
            // one of another type becomes null through 'as', and the trigger is skipped without
            // pausing anything.
            if (request == null)
            {
                logger.Warn("UpdateFromQTrigger: Empty DTORequest received from Schedule Trigger");
                return;
            }

			//trigger started, pause the group so that this trigger doesn't run in parallel
			//Resume will be called when scanning completes, or below when no worker takes the task
			Context.Scheduler.PauseTriggerGroup(Context.JobDetail.Name);

			if (logger.IsInfoEnabled) 
			{
                logger.InfoFormat("Received a Remote task from QScheduler. TaskID:{0}", 
                    request.TaskID);
			}
            // Pause and resume both use the job's name as the trigger group name, so each task's
            // triggers must sit in a group named after its job.
            if (!SendToNWorkerThread(request, "UpdateFromQTrigger()"))
                Context.Scheduler.ResumeTriggerGroup(Context.JobDetail.Name);
		}

		private void StopQuartzScheduler()
		{
            // we don't want it to wait to shut down since RemoteExe can block forever if abused
            QuartzExtended.Instance.StopSchedular(false);
		}

        public Dictionary<string, DateTime> GetNextExecutionTime()
		{
			// Asks the scheduler for the next fire time of each job in the Q_REMOTEEXECUTION_TASK
			// group, the group ProcessTasks schedules into.
			return QuartzExtended.Instance.GetAllJobsNextScanTime(Keys.Q_REMOTEEXECUTION_TASK);
		}
		#endregion //Quartz Scheduler
	}
}
