/*
 * Hands out worker threads from a bounded pool. A request reuses an idle worker first, creates a
 * new one while the created count is below the configured maximum, and otherwise returns null.
 * workCompleteNotification moves a finished worker from the busy map back to the idle queue. Close
 * stops every busy and idle worker, but only once the agent status is Stop. Performance counters
 * are adjusted only for the pools named "ScanTaskThreadPool" and "RemoteTaskThreadPool".
 */
using System;
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.controller
{
	public class NThreadPool
	{
		private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(NThreadPool)));
		
		private int poolSize;
		private String poolName;
		/// <summary>
		/// Counts the workers ever created and also supplies each new worker's id. It is never
		/// decremented in this class.
		/// </summary>
		private int threadCounter;
		private Queue idleThreadQueue;
		private Hashtable busyThreadMap;
		public NThreadPool(int numberOfThreads,String name)
		{		
			// The synchronized wrappers make each single Enqueue, Dequeue, Add or Remove call
			// thread-safe.
			idleThreadQueue = Queue.Synchronized(new Queue(numberOfThreads));
			busyThreadMap = Hashtable.Synchronized(new Hashtable(numberOfThreads));
			poolSize = numberOfThreads;
			poolName= name;
		}
	
		public NWorkerThread getWorkerThread()
		{
			if(Logger.IsDebugEnabled){Logger.Debug("NThreadPool.getWorkerThread() : Begin");}
			NWorkerThread workerThread = null;
			// Callers get null here, just as they do when the pool is full, so they must handle a
			// null worker.
			if( StatusMachine.Instance.Status == AgentStatus.Stop){
			 if( Logger.IsInfoEnabled ) { Logger.Info( "Agent/Probe status is set to STOP, can not get a worker thread." );} 
				return workerThread;
			}
			// The limit is re-read from config on every call, so the constructor argument only
			// sizes the initial collections.
			poolSize = ApplianceConfig.Instance.MaxThreads;

			if (idleThreadQueue.Count > 0)
			{
				workerThread = (NWorkerThread)idleThreadQueue.Dequeue();

				// The key is the worker id, which is unique because it comes from the counter.
				// Hashtable.Add would throw on a duplicate key.
				busyThreadMap.Add(workerThread.getId(), workerThread);
				if(Logger.IsDebugEnabled){Logger.Debug("Retrieving idle worker thread: " + workerThread.getId()); }

				//PerfMon
				if(poolName == "ScanTaskThreadPool"){
					// One worker moves from idle to busy, so the busy counter goes up and the idle
					// counter goes down.
					PerfMon.Instance.IncScanTaskBusyThreads(true);
					PerfMon.Instance.IncScanTaskIdleThreads(false);
				}else if(poolName == "RemoteTaskThreadPool"){
					PerfMon.Instance.IncRemoteTaskBusyThreads(true);
					PerfMon.Instance.IncRemoteTaskIdleThreads(false);
				}
				
			}
			else
			{
				// if doesn't excceed maximum number of threads in pool
				if (threadCounter < poolSize)
				{
					// For example, with MaxThreads 3 and a counter of 2, the counter becomes 3 and
					// the worker gets id "3". The next call that finds no idle worker logs the
					// warning and returns null.
					threadCounter++;
					String id = threadCounter.ToString();
					workerThread = new NWorkerThread(id,this);
					busyThreadMap.Add(workerThread.getId(),workerThread);
					if(Logger.IsDebugEnabled){Logger.Debug("Successfuly created worker thread: " + workerThread.getId()); }
					
					//PerfMon 
					if(poolName == "ScanTaskThreadPool"){
						// Only the busy counter rises, because a newly created worker was never
						// counted as idle.
						PerfMon.Instance.IncScanTaskBusyThreads(true);
					}else if(poolName == "RemoteTaskThreadPool"){
						PerfMon.Instance.IncRemoteTaskBusyThreads(true);
					}
				}
				else
				{
					if(Logger.IsWarnEnabled){Logger.Warn("** THREAD POOL MAXED: no idle worker threads available. **");}
				}
			}
            if (Logger.IsDebugEnabled) { Logger.Debug("NThreadPool.getWorkerThread() : End"); }
		   return workerThread;
		}
		
		public void workCompleteNotification(NWorkerThread worker)
		{
			if(Logger.IsDebugEnabled){Logger.Debug("NThreadPool.workCompleteNotification() : Begin");}

			// Removing the worker before enqueuing it lets the next getWorkerThread hand it out
			// again.
			busyThreadMap.Remove(worker.getId());
			idleThreadQueue.Enqueue(worker);
			//PerfMon
			if(poolName == "ScanTaskThreadPool"){
				PerfMon.Instance.IncScanTaskBusyThreads(false);
				PerfMon.Instance.IncScanTaskIdleThreads(true);
			}else if(poolName == "RemoteTaskThreadPool"){
				PerfMon.Instance.IncRemoteTaskBusyThreads(false);
				PerfMon.Instance.IncRemoteTaskIdleThreads(true);
			}
			 if(Logger.IsDebugEnabled){Logger.Debug("NThreadPool.workCompleteNotification() : End");}
		}
		
		//Kill all working threads in busyThreadMap and in idleThreadQueue
		public void Close()
		{
			// Does nothing unless the status is already Stop, so the caller must set that status
			// first.
			if( StatusMachine.Instance.Status == AgentStatus.Stop){
				try
				{
					if(Logger.IsDebugEnabled){Logger.Debug("NThreadPool.Close() : Begin");}

					IEnumerator busyThreads = new ArrayList(busyThreadMap.Values).GetEnumerator(); // a copy: a stopped worker removes itself from the map
					while (busyThreads.MoveNext())
					{
						NWorkerThread thread = (NWorkerThread)busyThreads.Current;
						
						try 
						{ 
							if(thread!=null)
							{
								thread.Stop();
							}
						}
						catch (Exception e)
						{
							if(Logger.IsErrorEnabled){Logger.Error("Failed to terminate thread.",e);}
						}
					}
                    busyThreadMap.Clear();
                    // Each idle worker is stopped as it is dequeued, and a failure is logged
                    // without ending the loop.
                    while (idleThreadQueue.Count > 0) {
						NWorkerThread thread;
						try 
						{ 
							thread = (NWorkerThread)idleThreadQueue.Dequeue();
							if(thread!=null)
							{
								thread.Stop();
							}
						}
						catch (Exception e)
						{
							if(Logger.IsErrorEnabled){Logger.Error("Failed to terminate thread.",e);}
						}
					}
					if(Logger.IsDebugEnabled){Logger.Debug("NThreadPool.Close() : End");}
				}
				catch(Exception e)
				{
					if(Logger.IsErrorEnabled){Logger.Error(e,e);}
				}
			}
		}
		
		public Hashtable GetBusyThreadTable()
        {
            // Returns the live synchronized table, not a copy, so callers see and can change the
            // pool's busy state.
            return this.busyThreadMap;
		}
        
		public int GetTotalThreadCount()
		{
			// Counts every worker created, whether busy or idle.
			return threadCounter;
		}
	}
}
