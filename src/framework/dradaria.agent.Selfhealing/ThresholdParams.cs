using System;
using System.Collections.Generic;

namespace dradaria.agent.Selfhealing
{
    /// <summary>
    /// The threshold configuration of one scan detail of a task.
    /// </summary>
    [Serializable]
    public class ThresholdParams
    {
        public int Monitoringtypeon { get; set; }
        public int Processforstate { get; set; }
        public string ScanDetail_Name { get; set; }
        public List<Threshold> ThresholdValues { get; set; }
    }
}
