// Stand-in module support: builds the scan response a module stand-in gives back.
using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.module
{
    internal static class ModuleResult
    {
        public static DTOResponse Scan(DTORequest request, Constant.eCategoryState state, string error, params string[] details)
        {
            List<T_ScanDetail> scanDetails = new List<T_ScanDetail>();
            for (int i = 0; i + 1 < details.Length; i += 2)
            {
                scanDetails.Add(new T_ScanDetail { Name = details[i], Value = details[i + 1] });
            }
            T_DataWithState data = new T_DataWithState
            {
                TaskID = request.TaskID,
                State = (int)state,
                ErrorMessage = error,
                ScanDetails = scanDetails.ToArray()
            };
            return new DTOResponse(new T_Data[] { data }, request.TaskID);
        }

        /// <summary>The result of a remote execution or management task: one device's status ("0" is success) and message.</summary>
        public static DTOResponse Remote(DTORequest request, string device, string status, string message)
        {
            T_ActivityResult2 activity = new T_ActivityResult2
            {
                DeviceURI = device,
                Username = RemoteExecutionTaskKeys.LOCAL_SYSTEM,
                Status = status,
                Message = message
            };
            T_RemoteExecutionTaskResult result = new T_RemoteExecutionTaskResult
            {
                RemoteExecutionTaskID = request.TaskID,
                Status = RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED,
                StatusMessage = RemoteExecutionTaskKeys.EMPTY_MESSAGE,
                DeviceResults = new T_ActivityResult[] { activity }
            };
            return new DTOResponse(new[] { result }, request.TaskID);
        }

        public static string Parameter(DTORequest request, string key)
        {
            object value = request.getTaskParameter()[key];
            return value == null ? null : value.ToString();
        }
    }
}
