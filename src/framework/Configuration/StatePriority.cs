using System;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.Configuration
{
    /// <summary>
    /// The priority of each task state and status, as the server gives it: kept in out/config/StatePriority.xml.
    /// </summary>
    [Serializable]
    public class StatePriority : SavedConfig<StatePriority>
    {
        public T_TasksStateStatusPriority[] Priorities { get; set; }

        public void UpdateStatepriority(T_TasksStateStatusPriority[] priorities)
        {
            Priorities = priorities;
            Save();
        }
    }
}
