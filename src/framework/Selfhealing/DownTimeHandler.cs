using System;

namespace dradaria.agent.framework.Selfhealing
{
    public class DownTimeHandler
    {
        private static readonly DownTimeHandler instance = new DownTimeHandler();

        public static DownTimeHandler Instance
        {
            get { return instance; }
        }

        public bool IsDownTimeSet()
        {
            throw new NotImplementedException("Scheduling and self-healing (issue 4)");
        }
    }
}
