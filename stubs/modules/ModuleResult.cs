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

        public static string Parameter(DTORequest request, string key)
        {
            object value = request.getTaskParameter()[key];
            return value == null ? null : value.ToString();
        }
    }
}
