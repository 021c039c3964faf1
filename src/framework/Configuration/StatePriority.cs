using System;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.Configuration
{
    /// <summary>
    /// The priority of each task state and status, as the server gives it: kept in out/config/StatePriority.xml.
    /// </summary>
    [Serializable]
    public class StatePriority
    {
        private static StatePriority instance;
        private static readonly object instanceLock = new object();

        public static StatePriority Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null) instance = ConfigFile.Load<StatePriority>();
                    return instance;
                }
            }
        }

        public T_TasksStateStatusPriority[] Priorities { get; set; }

        public void UpdateStatepriority(T_TasksStateStatusPriority[] priorities)
        {
            Priorities = priorities;
            ConfigFile.Save(this);
        }
    }
}
