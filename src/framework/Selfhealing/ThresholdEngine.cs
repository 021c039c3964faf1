using System.Globalization;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.Selfhealing;

namespace dradaria.agent.framework.Selfhealing
{
    /// <summary>
    /// Applies a task's thresholds to its scan details: each detail's state and the task's current state.
    /// A detail whose value falls in a band [valueLow, valueHigh] takes the band's state; the data's state is the
    /// worst (highest) of the module's state and its details' states, and the task's state the worst of its data.
    /// The status of a heal whose post retries are still running goes with the data.
    /// </summary>
    public class ThresholdEngine
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ThresholdEngine)));

        public void ProcessCooked(DTORequest request, DTOResponse response)
        {
            int? taskState = null;
            foreach (T_DataWithState data in response.GetDataWithState() ?? new T_DataWithState[0])
            {
                if (data == null) continue;
                int state = data.State ?? (int)Constant.eCategoryState.Normal;
                foreach (T_ScanDetail detail in data.ScanDetails ?? new T_ScanDetail[0])
                {
                    ThresholdParams param = detail.Name == null ? null : request.ThresholdParams[detail.Name] as ThresholdParams;
                    decimal value;
                    if (param == null || param.ThresholdValues == null
                        || !decimal.TryParse(detail.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out value)) continue;
                    Threshold band = param.ThresholdValues.Find(t => t.valueLow <= value && value <= t.valueHigh);
                    if (band == null) continue;
                    detail.State = band.state;
                    if (band.state > state) state = band.state;
                }
                data.State = state;
                if (data.SelfHealing == null) data.SelfHealing = request.SelfhealStatus;
                taskState = System.Math.Max(taskState ?? state, state);
            }
            request.CurrentState = taskState ?? (int)Constant.eCategoryState.Unknown;
            if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, current state = {1}", request.TaskID, taskState);
        }
    }
}
