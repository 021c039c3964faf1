using System;

namespace dradaria.agent.Selfhealing
{
    /// <summary>
    /// One band of a threshold: a scan detail value within [valueLow, valueHigh] gives the state.
    /// </summary>
    [Serializable]
    public class Threshold
    {
        public decimal valueHigh { get; set; }
        public decimal valueLow { get; set; }
        public int state { get; set; }
    }
}
