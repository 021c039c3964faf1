/*
 * Exposes a remoting object that reports the agent's runtime state as text or counts and triggers
 * a few maintenance actions for a monitoring client. Each query reads process-wide singletons: the
 * task handlers and thread pools held in SharedObjects, the DataSender response queues and the
 * ServiceToDllMap module map. Listings are built by the private GetTasks, GetThreads and
 * GetResponses helpers, which append one block per item with a blank line after it. Queries
 * swallow exceptions and return 0 or an empty or partial string, while actions return "Done" or
 * "Exception caught: " plus the message.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;

using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.Communication.APC.ClientSide;

namespace dradaria.agent.controller 
{
	// <summary>
	// Summary description for RemotingObject.
	// </summary>
	public class RemotingObject : MarshalByRefObject, IRemotingObject
	{
		/// <summary>
		/// Returning null gives this remoted object an infinite lease, so the remoting
		/// infrastructure does not disconnect it after a period without calls.
		/// </summary>
		override public Object InitializeLifetimeService()
		{
			return null;
		}
		public RemotingObject()
		{
			try
			{
				// Setting Thread.Name throws InvalidOperationException if the thread already has a
				// name, and the empty catch keeps construction from failing in that case.
				Thread.CurrentThread.Name = "AgentMonitor";
			}catch(System.Exception){}
		}

		public string GetServerStatus()
		{			
			AgentStatus SMStatus = StatusMachine.Instance.Status;
			string strStatus = SMStatus.ToString();	
			return strStatus;
		}

		/// <summary>
		/// Formats request objects from a task table. A null, blank or "*" id lists every task; any
		/// other id is trimmed and used as a string key, so " 42 " looks up "42". An empty table or
		/// an unknown id yields an empty string.
		/// </summary>
		private string GetTasks(ref Hashtable TaskTable, string TaskId)
		{
			string szRetMessage = string.Empty;
			if(TaskTable.Count > 0)
			{
                //display specific task id
				TaskId= (TaskId==null)?"":TaskId.Trim();
				if(TaskId.Length==0 || TaskId=="*")
				{
					// Each value is cast to DTORequest; a value of another type throws
					// InvalidCastException, which the public callers catch and turn into an empty
					// result.
					foreach(DTORequest taskRequest in TaskTable.Values)
					{
						szRetMessage += taskRequest.getObjectInfo()+"\r\n\r\n";
					}
				}
				else
				{
					// The Hashtable indexer returns null for a missing key instead of throwing, so
					// this check is what skips unknown ids.
					if(TaskTable[TaskId]!=null)
					{
						szRetMessage+=((DTORequest)TaskTable[TaskId]).getObjectInfo() + "\r\n\r\n";
					}
				}
			}
			return szRetMessage;
		}

		/// <summary>
		/// The count and listing methods below share one pattern: when the task handler is null or
		/// any call throws, they return 0 or an empty string rather than an error.
		/// </summary>
		public int GetScanTaskCount()
		{
			try
			{			
				if(SharedObjects.instance.taskHandler != null)
				{				
					Hashtable htScanTaskTable = SharedObjects.instance.taskHandler.GetScanTaskTable();					

					return htScanTaskTable.Count;
				}
			}
			catch(System.Exception){return 0;}
			return 0;
		}

		public string GetScanTasks(string TaskId)
		{
			try
			{	
				if(SharedObjects.instance.taskHandler != null)
				{	

					Hashtable htScanTaskTable = SharedObjects.instance.taskHandler.GetScanTaskTable();

					return GetTasks(ref htScanTaskTable,TaskId);
				}
			}catch(System.Exception){}

			return "";
		}

		public int GetActionTaskCount()
		{
			try
			{
				if(SharedObjects.instance.taskHandler != null)
				{
				
					Hashtable htActionTaskTable = SharedObjects.instance.taskHandler.GetActionTaskTable();					

					return htActionTaskTable.Count;
				}
			}catch(System.Exception){}
			return 0;
		}

		public string GetActionTasks(string TaskId)
		{
			try
			{	
				if(SharedObjects.instance.taskHandler != null)
				{	

					Hashtable htActionTaskTable = SharedObjects.instance.taskHandler.GetActionTaskTable();

					return GetTasks(ref htActionTaskTable,TaskId);
				}
			}catch(System.Exception){}

			return "";
		}

		public int GetAssetDiscoTaskCount()
		{
			try
			{
				if(SharedObjects.instance.taskHandler != null)
				{
				
					Hashtable htAssetTaskTable = SharedObjects.instance.taskHandler.GetAssetTaskTable();					

					return htAssetTaskTable.Count;
				}
			}catch(System.Exception){}
			return 0;
		}

		public string GetAssetDiscoTasks(string TaskId)
		{
			try
			{	
				if(SharedObjects.instance.taskHandler != null)
				{	

					Hashtable htAssetTaskTable = SharedObjects.instance.taskHandler.GetAssetTaskTable();

					return GetTasks(ref htAssetTaskTable,TaskId);
				}
			}catch(System.Exception){}

			return "";
		}

		public int GetInterfaceDiscoTaskCount()
		{
			try
			{
				if(SharedObjects.instance.taskHandler != null)
				{
				
					Hashtable htInterfaceTaskTable = SharedObjects.instance.taskHandler.GetInterfaceTaskTable();					

					return htInterfaceTaskTable.Count;
				}
			}catch(System.Exception){}
			return 0;
		}

		public string GetInterfaceDiscoTasks(string TaskId)
		{
			try
			{	
				if(SharedObjects.instance.taskHandler != null)
				{	

					Hashtable htInterfaceTaskTable = SharedObjects.instance.taskHandler.GetInterfaceTaskTable();

					return GetTasks(ref htInterfaceTaskTable,TaskId);
				}
			}catch(System.Exception){}

			return "";
		}

		public int GetVeritasDiscoTaskCount()
		{
			try
			{
				if(SharedObjects.instance.taskHandler != null)
				{
				
					Hashtable htVeritasDiscoTaskTable = SharedObjects.instance.taskHandler.GetVeritasDiscoTaskTable();					

					return htVeritasDiscoTaskTable.Count;
				}
			}catch(System.Exception){}
			return 0;
		}

		public string GetVeritasDiscoTasks(string TaskId)
		{
			try
			{	
				if(SharedObjects.instance.taskHandler != null)
				{	

					Hashtable htVeritasDiscoTaskTable = SharedObjects.instance.taskHandler.GetVeritasDiscoTaskTable();

					return GetTasks(ref htVeritasDiscoTaskTable,TaskId);
				}
			}catch(System.Exception){}

			return "";
		}

		/// <summary>
		/// Remote tasks come from the separate remoteTaskHandler rather than taskHandler, so they
		/// are not counted in any of the tables above.
		/// </summary>
		public int GetRemoteTaskCount()
		{
			try
			{
				if(SharedObjects.instance.remoteTaskHandler != null)
				{
				
					Hashtable htTaskTable = SharedObjects.instance.remoteTaskHandler.GetTaskTable();

					return htTaskTable.Count;
				}
			}catch(System.Exception){}
			return 0;
		}

		public string GetRemoteTasks(string TaskId)
		{
			try
			{	
				if(SharedObjects.instance.remoteTaskHandler != null)
				{	
					Hashtable htTaskTable = SharedObjects.instance.remoteTaskHandler.GetTaskTable();

					return GetTasks(ref htTaskTable,TaskId);
				}
			}catch(System.Exception){}

			return "";
		}

		/// <summary>
		/// Formats worker threads from a busy-thread table by the same rules as GetTasks: blank or
		/// "*" lists all, otherwise the trimmed id is looked up as a string key.
		/// </summary>
		private string GetThreads(ref Hashtable ThreadTable, string WorkThreadId)
		{
			string szRetMessage = "";
			if(ThreadTable.Count > 0)
			{
                //display specific task thread index
				WorkThreadId = (WorkThreadId==null)?"":WorkThreadId.Trim();
				if(WorkThreadId.Length==0 || WorkThreadId=="*")
				{
					foreach(NWorkerThread thread in ThreadTable.Values)
					{
						szRetMessage += thread.getObjectInfo()+"\r\n\r\n";
					}
				}
				else
				{
					if(ThreadTable[WorkThreadId]!=null)
					{
						szRetMessage+=((NWorkerThread)ThreadTable[WorkThreadId]).getObjectInfo() + "\r\n\r\n";
					}
				}
			}
			return szRetMessage;
		}

		/// <summary>
		/// Adds the thread counts of both pools; a null pool adds nothing, so with neither pool set
		/// the result is 0.
		/// </summary>
		public int GetTotalThreadCount()
		{
			try
			{
				int iTotalThreads = 0;
				if(SharedObjects.instance.taskThreadPool!=null)
				{
					iTotalThreads += SharedObjects.instance.taskThreadPool.GetTotalThreadCount();
				}
				if(SharedObjects.instance.remoteTaskThreadPool != null)
				{
					iTotalThreads += SharedObjects.instance.remoteTaskThreadPool.GetTotalThreadCount();
				}
				return iTotalThreads;
			}catch(System.Exception){}
			return 0;
		}

		/// <summary>
		/// Busy threads are counted as the number of entries in each pool's busy-thread table,
		/// summed over both pools.
		/// </summary>
		public int GetBusyThreadCount()
		{
			try
			{
				int iBusyThreads = 0;
				if(SharedObjects.instance.taskThreadPool!=null)
				{
					Hashtable htBusyThreadTable =SharedObjects.instance.taskThreadPool.GetBusyThreadTable();
					iBusyThreads+=htBusyThreadTable.Count;
				}	
				if(SharedObjects.instance.remoteTaskThreadPool != null)
				{
					Hashtable htBusyThreadTable = SharedObjects.instance.remoteTaskThreadPool.GetBusyThreadTable();
					iBusyThreads += htBusyThreadTable.Count;
				}
				return iBusyThreads;

			}catch(System.Exception){}
			return 0;
		}

		/// <summary>
		/// The same id is looked up in both pools' busy tables, so an id present in each produces
		/// two blocks, one per pool.
		/// </summary>
		public string GetBusyThreads(string WorkThreadId)
		{
			try
			{
				Hashtable htBusyThreadTable = null;
				string szThreads = "";
				if(SharedObjects.instance.taskThreadPool!=null)
				{
					htBusyThreadTable=SharedObjects.instance.taskThreadPool.GetBusyThreadTable();
					szThreads += GetThreads(ref htBusyThreadTable,WorkThreadId);
				}
				if(SharedObjects.instance.remoteTaskThreadPool!=null)
				{
					htBusyThreadTable=SharedObjects.instance.remoteTaskThreadPool.GetBusyThreadTable();
					szThreads += GetThreads(ref htBusyThreadTable,WorkThreadId);
				}
				return szThreads;
			}catch(System.Exception){}

			return "";
		}

		/// <summary>
		/// Formats queued responses. TaskId -1 lists all of them; any other value keeps only
		/// responses whose getId() equals it, so several responses for one task all appear. An
		/// empty array yields an empty string.
		/// </summary>
		private string GetResponses(object[] responses,int TaskId)
		{
			string szRetMessage = "";
			if(responses.Length>0)
			{
				if(TaskId==-1)
				{
					foreach(DTOResponse theResponse in responses)
					{
						szRetMessage+=theResponse.getObjectInfo()+"\r\n\r\n";
					}
				}
				else
				{
					foreach(DTOResponse theResponse in responses)
					{
						if(theResponse.getId()==TaskId)
						{
							szRetMessage+=theResponse.getObjectInfo()+"\r\n\r\n";
						}
					}
				}
			}
			return szRetMessage;
		}

		public int GetScanTaskResponseCount()
		{
			try
			{
				object[] arr =DataSender.getInstance().getScanTaskQueue().ToArray();				
				return arr.Length ;
			}
			catch(System.Exception){}
			return 0;
		}
		public string GetScanTaskResponses(string TaskId)
		{
			try
			{
				int iTaskId= -1;
				// A null, blank or "*" id becomes -1, which GetResponses treats as "all
				// responses".
				if(TaskId==null || TaskId.Trim().Length==0 || TaskId.Trim()=="*")
				{
					iTaskId = -1;
				}
				else
				{
					// A non-numeric id such as "abc" makes int.Parse throw FormatException; the
					// catch below then returns an empty string.
					iTaskId = int.Parse(TaskId);
				}
				object[] arr =DataSender.getInstance().getScanTaskQueue().ToArray();	
				return GetResponses(arr,iTaskId);
			}catch(System.Exception){}
			return "";
		}
		
		public int GetNonScanTaskResponseCount()
		{
			try
			{
				DTOResponse[] arr =(DTOResponse[])DataSender.getInstance().getNonScanTaskQueue().ToArray();				
				return arr.Length ;
			}
			catch(System.Exception){}
			return 0;
		}
		public string GetNonScanTaskResponses(string TaskId)
		{
			try
			{
				int iTaskId= -1;
				if(TaskId==null || TaskId.Trim().Length==0 || TaskId.Trim()=="*")
				{
					iTaskId = -1;
				}
				else
				{
					iTaskId = int.Parse(TaskId);
				}
				DTOResponse[] arr =(DTOResponse[])DataSender.getInstance().getNonScanTaskQueue().ToArray();	
				return GetResponses(arr,iTaskId);
			}catch(System.Exception){}
			return "";
		}
		public int GetModulesCount()
		{
			try
			{
				Hashtable htModuleMap = ServiceToDllMap.Instance.getModuleMap();
				return htModuleMap.Count ;
			}
			catch(System.Exception){}
			return 0;
		}
		/// <summary>
		/// Lists module info from the service-to-module map, either for every key or for one parsed
		/// service id. The result string is declared outside the try, so an exception partway
		/// through the loop returns the blocks built so far, and a failed int.Parse returns an
		/// empty string.
		/// </summary>
		public string GetModules(string ServiceId)
		{
			string szRetMessage = "";
			try
			{
				Hashtable htModuleMap = ServiceToDllMap.Instance.getModuleMap();
				if(ServiceId==null || ServiceId.Trim().Length==0 || ServiceId.Trim()=="*")
				{
					// The map's keys are unboxed to int here; a key of another type throws and
					// ends the listing early.
					foreach(int iServiceId in htModuleMap.Keys)
					{
						szRetMessage += ServiceToDllMap.Instance.getModuleInfo(iServiceId)+"\r\n\r\n";				
					}
				}
				else
				{
					int iServiceId = int.Parse(ServiceId);
					szRetMessage += ServiceToDllMap.Instance.getModuleInfo(iServiceId)+"\r\n\r\n";				
				}					

			}catch(System.Exception){}

			return szRetMessage;
		}

		/// <summary>
		/// Action methods from here on report failures as text rather than letting the exception
		/// travel back through remoting, so the caller must check for the "Exception caught: "
		/// prefix.
		/// </summary>
		public string GetProbeRepositoryServerMessage()
		{
			try
			{
				return ProbeRepositoryContractRemotingAdapter.Instance.GetServerMessage();
			}
			catch(Exception ex)
			{
				return "Exception caught: " + ex.Message;
			}
		}

		public string RunESMaintenance_UpdateCatalog()
		{
			try
			{
				EndpointSecurity.EndpointSecurityMaintenance.Instance.RunUpdateCatalog();
				return "Done";
			}
			catch(Exception ex)
			{
				return "Exception caught: " + ex.Message;
			}
		}
	
		public string StopOnDemandScan(string ScanID)
		{
			try
			{
				PandaInterface.Panda.StopOnDemandScan(ScanID);
				return "Done";
			}
			catch(Exception ex)
			{
				return "Exception caught: " + ex.Message;
			}
		}
		public string ReApplyAV1ConfigFiles()
		{
			try
			{
				EndpointSecurity.EndPointSecurityConfiguration.ReApplyConfigurationAgentMonitor();
				return "Done";
			}
			catch(Exception ex)
			{
				return "Exception caught: " + ex.Message;
			}
		}

		public string DoCheckConfig()
		{
			try
			{
				// CheckConfig is called with a null argument here.
				CheckConfigAdapter.Instance.CheckConfig(null);
				return "Done";
			}
			catch(System.Exception e) {
				return "Exception caught: " + e.Message;
			}
		}
		
		public string DoGetConfig_Appliance()
		{
			try
			{
				CheckConfigAdapter.Instance.ForceGetConfig(CheckConfigAdapter.ConfigType.Appliance);
				return "Done";
			}
			catch(System.Exception e) {
				return "Exception caught: " + e.Message;
			}
		}
		
		public string DoGetConfig_EndpointSecurity()
		{
			try
			{
				CheckConfigAdapter.Instance.ForceGetConfig(CheckConfigAdapter.ConfigType.EndpointSecurity);
				return "Done";
			}
			catch(System.Exception e) {
				return "Exception caught: " + e.Message;
			}
		}
		public string DisconnectSharpSSHTunnel()
		{
			try
			{
				return "Done";
			}
			catch(System.Exception e) {
				return "Exception caught: " + e.Message;
			}
		}
		
		public string SetEndpointSecurityConfigValue(string key, string value)
		{
			try
			{
				EndpointSecurity.EndpointSecurityMaintenance.Instance.SetConfigValue(key,value);
				return "Done";
			}
			catch(System.Exception e) {
				return "Exception caught: " + e.Message;
			}
		}

		public string SetRCConfigValue(string key, string value)
		{
			try
			{
				RemoteControl.RemoteControlMainentance.Instance.SetConfigValue(key,value);
				return "Done";
			}
			catch(System.Exception e) {
				return "Exception caught: " + e.Message;
			}
		}
		
		public string GetConfigTypeSignatures()
		{
			try
			{
				return CheckConfigAdapter.Instance.GetConfigTypeSignatures();
			}
			catch(System.Exception e) {
				return "Exception caught: " + e.Message;
			}
		}

		/// <summary>
		/// Any exception while reading the appliance ID is reported as 0, so the caller cannot tell
		/// 0 from a failure.
		/// </summary>
		public int GetApplianceID()
		{
			try
			{
				return ApplianceConfig.Instance.ApplianceID; 
			}
			catch(System.Exception) {
				return 0;
			}
		}

		/// <summary>
		/// Lists one line per scheduled remote task with its next run time, formatted as two-digit
		/// day, abbreviated month name, four-digit year and 24-hour time. The month abbreviation
		/// comes from the current culture. An exception partway through returns the lines built so
		/// far.
		/// </summary>
		public string GetPendingJobsInQScheduler()
		{
			string szPendingJob = "";
			try
			{
				if (SharedObjects.instance.remoteTaskHandler != null)
				{
					Dictionary<string, DateTime> dicJob = SharedObjects.instance.remoteTaskHandler.GetNextExecutionTime();
                    foreach (string key in dicJob.Keys)
                    {
                        szPendingJob += string.Format("TaskId: {0}, NextScanTime: {1}", key, dicJob[key].ToString("dd-MMM-yyyy HH:mm:ss")) + "\r\n\r\n";
                    }
				}
			}catch(System.Exception){}
			return szPendingJob;
		}
	}
	/// <summary>
	/// Process-wide holder for the task handlers and thread pools that RemotingObject reads. The
	/// single instance is created by the static constructor with every field null; the fields are
	/// public and assignable, and each reader checks them for null before use.
	/// </summary>
	public class SharedObjects
	{
		public static SharedObjects instance;
		public TaskHandler taskHandler;
		public RemoteTaskHandler remoteTaskHandler;
		public NThreadPool taskThreadPool;
		public NThreadPool remoteTaskThreadPool;

		static SharedObjects()
		{
			instance = new SharedObjects();
		}
	}
}
