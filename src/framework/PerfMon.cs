/*
 * Keeps five counters in one shared instance: four thread counters that callers step up or down
 * with Interlocked, and a scan task count that is simply overwritten. Reads are plain int reads,
 * so a value can lag a change made on another thread.
 */
using System.Threading;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's performance counters: busy and idle threads of the two pools and the number of scan tasks.
    /// </summary>
    public class PerfMon
    {
        private static readonly PerfMon instance = new PerfMon();
        private int scanTaskBusyThreads;
        private int scanTaskIdleThreads;
        private int remoteTaskBusyThreads;
        private int remoteTaskIdleThreads;
        private int scanTaskTableCount;

        public static PerfMon Instance
        {
            get { return instance; }
        }

        public int ScanTaskBusyThreads { get { return scanTaskBusyThreads; } }
        public int ScanTaskIdleThreads { get { return scanTaskIdleThreads; } }
        public int RemoteTaskBusyThreads { get { return remoteTaskBusyThreads; } }
        public int RemoteTaskIdleThreads { get { return remoteTaskIdleThreads; } }
        public int ScanTaskTableCount { get { return scanTaskTableCount; } }

        /// <summary>
        /// true adds one and false takes one away, so IncScanTaskBusyThreads(false) turns 3 into 2;
        /// nothing stops a counter going below zero if calls are unbalanced.
        /// </summary>
        public void IncScanTaskBusyThreads(bool increment) { Change(ref scanTaskBusyThreads, increment); }
        public void IncScanTaskIdleThreads(bool increment) { Change(ref scanTaskIdleThreads, increment); }
        public void IncRemoteTaskBusyThreads(bool increment) { Change(ref remoteTaskBusyThreads, increment); }
        public void IncRemoteTaskIdleThreads(bool increment) { Change(ref remoteTaskIdleThreads, increment); }

        public void SetScanTaskTableCount(int count)
        {
            scanTaskTableCount = count;
        }

        /// <summary>
        /// The ref points at the field itself, so Interlocked changes the shared counter rather
        /// than a copy.
        /// </summary>
        private static void Change(ref int counter, bool increment)
        {
            if (increment) Interlocked.Increment(ref counter);
            else Interlocked.Decrement(ref counter);
        }
    }
}
