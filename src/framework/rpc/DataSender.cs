using System;
using System.Collections;

namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// Queues task results and submits them to the server on its own thread.
    /// </summary>
    public class DataSender
    {
        private static readonly DataSender instance = new DataSender();

        public static DataSender getInstance()
        {
            return instance;
        }

        public void EnqueueForSubmit(DTOResponse response, int taskID)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public void EnqueueForSubmit(DTOResponse response, string taskID)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public Queue getScanTaskQueue()
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public Queue getNonScanTaskQueue()
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public bool isInvalidTask(int taskID)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public void removeInvalidTask(int taskID)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public void Start()
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public void Stop()
        {
            throw new NotImplementedException("Server link (issue 3)");
        }
    }
}
