using System;

namespace dradaria.agent.framework.Selfhealing
{
    /// <summary>
    /// The agent's downtime window (local times), kept in out/config/DownTimeHandler.xml: no self-healing runs
    /// from Start until End (open-ended without End). The file is read on each check, so an edit applies at once.
    /// </summary>
    [Serializable]
    public class DownTimeHandler
    {
        private static readonly DownTimeHandler instance = new DownTimeHandler();

        public static DownTimeHandler Instance
        {
            get { return instance; }
        }

        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }

        public bool IsDownTimeSet()
        {
            DownTimeHandler saved = ConfigFile.Load<DownTimeHandler>();
            DateTime now = DateTime.Now;
            return saved.Start.HasValue && saved.Start.Value <= now && (!saved.End.HasValue || now < saved.End.Value);
        }
    }
}
