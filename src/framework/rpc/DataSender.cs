/*
 * Keeps two synchronized queues of task responses, one for scan tasks and one for the rest.
 * Callers fill them through EnqueueForSubmit, and the worker thread inherited from LinkThread
 * drains one item per Step. Enqueue pulses the shared Gate, so a Step waiting on empty queues
 * wakes up. Task ids that the server reports as deleted stay in invalidTasks until a caller
 * removes them.
 */
using System.Collections;
using System.Threading;

namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// Queues task results and submits them to the server on its own thread (scan results first); a
    /// result the server does not take stays queued and is tried again after a pause. The server's
    /// answer lists the ids of tasks it has deleted.
    /// </summary>
    public class DataSender : LinkThread
    {
        private static readonly DataSender instance = new DataSender();
        private readonly Queue scanQueue = Queue.Synchronized(new ResponseQueue());
        private readonly Queue nonScanQueue = Queue.Synchronized(new ResponseQueue());
        /// <summary>
        /// Keys are boxed ints, so lookups must use int task ids; only key presence is read.
        /// </summary>
        private readonly Hashtable invalidTasks = Hashtable.Synchronized(new Hashtable());

        private DataSender() : base("DataSender")
        {
        }

        public static DataSender getInstance()
        {
            return instance;
        }

        public void EnqueueForSubmit(DTOResponse response, int taskID)
        {
            EnqueueForSubmit(response, taskID.ToString());
        }

        public void EnqueueForSubmit(DTOResponse response, string taskID)
        {
            // Enqueue and pulse happen together under Gate, so Step cannot find both queues empty
            // and then miss the pulse before it waits.
            lock (Gate)
            {
                (IsScan(response) ? scanQueue : nonScanQueue).Enqueue(response);
                Monitor.PulseAll(Gate);
            }
            if (Logger.IsDebugEnabled) Logger.Debug("Queued the response of task " + taskID);
        }

        public Queue getScanTaskQueue()
        {
            return scanQueue;
        }

        public Queue getNonScanTaskQueue()
        {
            return nonScanQueue;
        }

        public bool isInvalidTask(int taskID)
        {
            return invalidTasks.ContainsKey(taskID);
        }

        public void removeInvalidTask(int taskID)
        {
            invalidTasks.Remove(taskID);
        }

        protected override void Step()
        {
            Queue queue;
            lock (Gate)
            {
                // Scan results go first; other results wait while any scan result is queued.
                queue = scanQueue.Count > 0 ? scanQueue : nonScanQueue;
                if (queue.Count == 0)
                {
                    // Waits until an enqueue or Stop pulses Gate; returning lets Run check the
                    // running flag again.
                    Pause(Timeout.Infinite);
                    return;
                }
            }
            // Peek rather than Dequeue: if the call throws, LinkThread logs it and pauses, and the
            // same response is sent again on the next Step.
            DTOResponse response = (DTOResponse)queue.Peek();
            bool scan = IsScan(response);
            int[] deleted = ServerProxy.Instance.Call<int[]>(scan ? "submitScanResults" : "submitRemoteExecutionResults",
                scan ? (object)response.GetData() : response.GetRemoteExecutionResults(), "taskID", response.getId());
            queue.Dequeue();
            // A null answer counts as no deleted tasks.
            foreach (int taskID in deleted ?? new int[0])
            {
                if (Logger.IsInfoEnabled) Logger.Info("The server reports task " + taskID + " as deleted");
                invalidTasks[taskID] = true;
            }
        }

        private static bool IsScan(DTOResponse response)
        {
            return response.getTaskType() == DTOResponse.TYPE_SCAN_TASK;
        }

        /// <summary>A queue whose ToArray gives a DTOResponse[] (the Agent Monitor casts it so).</summary>
        private class ResponseQueue : Queue
        {
            public override object[] ToArray()
            {
                DTOResponse[] items = new DTOResponse[Count];
                CopyTo(items, 0);
                return items;
            }
        }
    }
}
