using System.Collections;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.tests
{
    /// <summary>
    /// The module the scheduling tests run (their assembly, copied into the modules folder). A scan task (one with a
    /// "cpu" parameter) reports that value as a scan detail and keeps its response in the request; any other task
    /// takes 2.5 s, counts its runs in "Runs" and sets "Overlapped" when it starts while another run is busy.
    /// </summary>
    public class SchedulingModule : NBaseModule
    {
        public override DTOResponse Execute(DTORequest request)
        {
            Hashtable parameters = request.getTaskParameter();
            if (!parameters.ContainsKey("cpu"))
            {
                if (parameters.ContainsKey("Busy")) parameters["Overlapped"] = true;
                parameters["Busy"] = true;
                Thread.Sleep(2500);
                parameters.Remove("Busy");
                parameters["Runs"] = (parameters["Runs"] as int? ?? 0) + 1;
                return null;
            }
            T_DataWithState data = new T_DataWithState();
            data.TaskID = request.TaskID;
            data.ScanDetails = new[] { new T_ScanDetail { Name = "cpu", Value = (string)parameters["cpu"] } };
            DTOResponse response = new DTOResponse(new T_Data[] { data }, request.TaskID);
            parameters["Response"] = response;
            return response;
        }
    }
}
