using System;
using System.IO;
using System.Xml.Serialization;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// What a task's run gives back: the scan data of a scan task, or the results of a remote
    /// execution or management task, with the id of the task they belong to.
    /// </summary>
    public class DTOResponse
    {
        public const int TYPE_SCAN_TASK = 1;
        public const int TYPE_REMOTE_EXECUTION_TASK = 2;

        private readonly int taskType;
        private readonly int taskID;
        private readonly T_Data[] data;
        private readonly T_RemoteExecutionTaskResult[] results;

        public DTOResponse(T_Data[] data, int taskID)
        {
            this.taskType = TYPE_SCAN_TASK;
            this.data = data;
            this.taskID = taskID;
        }

        public DTOResponse(T_RemoteExecutionTaskResult[] results, int taskID)
        {
            this.taskType = TYPE_REMOTE_EXECUTION_TASK;
            this.results = results;
            this.taskID = taskID;
        }

        public int getTaskType()
        {
            return taskType;
        }

        public int getId()
        {
            return taskID;
        }

        public T_Data[] GetData()
        {
            return data;
        }

        public T_DataWithState[] GetDataWithState()
        {
            if (data == null) return null;
            T_DataWithState[] withState = new T_DataWithState[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                withState[i] = data[i] as T_DataWithState;
            }
            return withState;
        }

        /// <summary>Puts the given data with state in the place of the data of the same task.</summary>
        public void Tdata_2_TdataWithState(T_DataWithState withState)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == withState || data[i].TaskID == withState.TaskID)
                {
                    data[i] = withState;
                    return;
                }
            }
        }

        public T_RemoteExecutionTaskResult[] GetRemoteExecutionResults()
        {
            return results;
        }

        public string getObjectInfo()
        {
            return string.Format("TaskID: {0}\r\nTaskType: {1}\r\nItems: {2}", taskID,
                taskType == TYPE_SCAN_TASK ? "Scan" : "RemoteExecution",
                taskType == TYPE_SCAN_TASK ? (data == null ? 0 : data.Length) : (results == null ? 0 : results.Length));
        }

        /// <summary>The response's data as the XML document that is submitted to the server.</summary>
        public string dumpToString()
        {
            object content = taskType == TYPE_SCAN_TASK ? (object)data : results;
            if (content == null) return getObjectInfo();
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(content.GetType()).Serialize(writer, content);
                return writer.ToString();
            }
        }
    }
}
