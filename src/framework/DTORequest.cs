/*
 * Holds one task's parameters and schedule state and decides when the task is due. The setters
 * setScanInterval, setCronString and SetSchedules fix the schedule, scanNow reports whether the
 * task is due, setScanStatus marks a scan, and scanCompleted records its time and moves
 * nextScanTime on. CompareTo orders tasks by that nextScanTime. The scheduling fields change under
 * lock(this) and the scan history under its own list's lock, so updates from different threads do
 * not interleave. The threshold and self-healing properties only hold values for other code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.Selfhealing;
using Quartz;

namespace dradaria.agent.framework
{
    /// <summary>
    /// A task as the agent runs it: its parameters, the module class that runs it, when it is due
    /// (an interval, run once, a cron expression, or Quartz schedules), its scan status and history,
    /// and the threshold and self-healing settings applied to its results.
    /// Requests sort with the most past-due first.
    /// </summary>
    public class DTORequest : IComparable
    {
        /// <summary>
        /// The history keeps the ten latest scan times; adding an eleventh drops the oldest.
        /// </summary>
        private const int MaxScanTimeHistory = 10;

        private Hashtable taskParameters = new Hashtable();
        private string sufStr = "";
        private string schedulerType;
        private double scanInterval;
        private CronExpression cron;
        /// <summary>
        /// MinValue means a new request counts as due until a schedule setter moves this on.
        /// </summary>
        private DateTime nextScanTime = DateTime.MinValue;
        /// <summary>
        /// This stays null until the first scanCompleted; run-once scheduling, isFirstScan and the
        /// interval and cron setters all depend on that.
        /// </summary>
        private DateTime? lastScanTime;
        private bool scanInProgress;
        private string workerId = "";
        private bool flaggedForDeletion;
        private readonly List<DateTime> scanTimeHistory = new List<DateTime>();
        private readonly List<DTO_Request_Schedule> schedules = new List<DTO_Request_Schedule>();
        private readonly Hashtable thresholdParams = new Hashtable();

        public DTORequest()
        {
        }

        public DTORequest(Hashtable taskParameters)
        {
            SetTaskParameters(taskParameters);
            int taskID;
            // TaskID stays 0 unless the TASK_ID parameter parses as an int, e.g. "42" gives 42 and
            // "abc" leaves 0.
            if (taskParameters[Keys.TASK_ID] != null && int.TryParse(taskParameters[Keys.TASK_ID].ToString(), out taskID)) TaskID = taskID;
        }

        public int TaskID { get; set; }
        public int ServiceID { get; set; }
        public string DLLName { get; private set; }
        public string ImplementationClassName { get; private set; }

        public void setImplementationClass(string className, string dllName)
        {
            ImplementationClassName = className;
            DLLName = dllName;
        }

        public void SetTaskParameters(Hashtable parameters)
        {
            // A null table is replaced by an empty one, so getTaskParameter never returns null.
            taskParameters = parameters ?? new Hashtable();
        }

        public Hashtable getTaskParameter()
        {
            return taskParameters;
        }

        public string getSufStr()
        {
            return sufStr;
        }

        public void setSufStr(string suffix)
        {
            sufStr = suffix ?? "";
        }

        #region Scheduling

        public void setScheduler(string schedulerType)
        {
            this.schedulerType = schedulerType;
        }

        public string GetSchdulerType()
        {
            return schedulerType;
        }

        /// <summary>Seconds between scans; the next scan is due that long after the last one.</summary>
        public void setScanInterval(double seconds)
        {
            lock (this)
            {
                scanInterval = seconds;
                // Example: a last scan at 10:00 with 300 s gives 10:05, and if now is later the
                // task is due at once; before any scan the task is due now.
                nextScanTime = lastScanTime.HasValue ? lastScanTime.Value.AddSeconds(seconds) : DateTime.UtcNow;
            }
        }

        public double ActualScanInterval { get; set; }

        public void setCronString(string cronString, bool firstTime)
        {
            lock (this)
            {
                cron = new CronExpression(cronString);
                // Counting from the last scan lets a fire time missed since then make the task due
                // at once: with an hourly cron at :00, a last scan at 8:00 and now 9:30, the next
                // time is 9:00.
                DateTime from = firstTime || !lastScanTime.HasValue ? DateTime.UtcNow : lastScanTime.Value;
                nextScanTime = NextCronTime(from);
            }
        }

        private DateTime NextCronTime(DateTime after)
        {
            // The DateTime is read as UTC through a zero offset; when the expression has no later
            // fire time the task gets MaxValue and is not due by time again.
            DateTimeOffset? next = cron.GetNextValidTimeAfter(new DateTimeOffset(after, TimeSpan.Zero));
            return next.HasValue ? next.Value.UtcDateTime : DateTime.MaxValue;
        }

        /// <summary>Schedules handed to Quartz (remote execution tasks): each a scheduler type with its schedule; none runs once now.</summary>
        public void SetSchedules(T_KeyValuePair[] taskSchedules)
        {
            schedules.Clear();
            if (taskSchedules != null)
            {
                foreach (T_KeyValuePair s in taskSchedules)
                {
                    schedules.Add(new DTO_Request_Schedule(s.Key, s.Value));
                }
            }
            // A null or empty list becomes one run-once schedule, so schedules is never empty
            // after this call and schedulerType comes from its first entry.
            if (schedules.Count == 0) schedules.Add(new DTO_Request_Schedule(Keys.SCHEDULER_RUN_ONCE, "0"));
            schedulerType = schedules[0].SchedulerType;
        }

        public void SetSchedules(string schedulerType, string schedule)
        {
            schedules.Clear();
            schedules.Add(new DTO_Request_Schedule(schedulerType, schedule));
            this.schedulerType = schedulerType;
        }

        public IList<DTO_Request_Schedule> Schedules
        {
            get { return schedules; }
        }

        public bool IsQSchedulerBased
        {
            // Both SetSchedules overloads leave at least one entry, so this is true once either
            // has been called and false before.
            get { return schedules.Count > 0; }
        }

        /// <summary>True when the task is due and not being scanned.</summary>
        public bool scanNow()
        {
            lock (this)
            {
                if (scanInProgress) return false;
                // A run-once task is due only until its first completed scan, whatever
                // nextScanTime holds.
                if (Keys.SCHEDULER_RUN_ONCE.Equals(schedulerType)) return !lastScanTime.HasValue;
                return DateTime.UtcNow >= nextScanTime;
            }
        }

        public void setScanStatus(bool inProgress)
        {
            lock (this)
            {
                // This runs under the same lock as scanNow, so a request marked in progress is not
                // reported as due to another caller.
                scanInProgress = inProgress;
            }
        }

        public bool ScanInProgress()
        {
            return scanInProgress;
        }

        public void setWorkerId(string workerId)
        {
            this.workerId = workerId;
        }

        /// <summary>Ends a scan: records its time and works out when the next one is due.</summary>
        public void scanCompleted()
        {
            lock (this)
            {
                DateTime now = DateTime.UtcNow;
                lastScanTime = now;
                scanInProgress = false;
                workerId = "";
                // The next interval run counts from when the scan ended, e.g. 300 s after a scan
                // ending at 10:02 gives 10:07; run once later, or any type without a cron, gets
                // MaxValue.
                if (Keys.SCHEDULER_INTERVAL_BASED.Equals(schedulerType))
                    nextScanTime = now.AddSeconds(scanInterval);
                else if (cron != null && !Keys.SCHEDULER_RUN_ONCE_LATER.Equals(schedulerType))
                    nextScanTime = NextCronTime(now);
                else
                    nextScanTime = DateTime.MaxValue;
            }
        }

        public void UpdateScanTimeHistory()
        {
            lock (scanTimeHistory)
            {
                // Before any scan there is nothing to record; otherwise each call appends the
                // current lastScanTime.
                if (!lastScanTime.HasValue) return;
                scanTimeHistory.Add(lastScanTime.Value);
                if (scanTimeHistory.Count > MaxScanTimeHistory) scanTimeHistory.RemoveAt(0);
            }
        }

        public bool isFirstScan()
        {
            return !lastScanTime.HasValue;
        }

        public DateTime LastUTCScanTime
        {
            get { return lastScanTime.HasValue ? lastScanTime.Value : DateTime.MinValue; }
        }

        public bool isFlaggedForDeletion()
        {
            return flaggedForDeletion;
        }

        public void setFlaggedForDeletion(bool flag)
        {
            flaggedForDeletion = flag;
        }

        /// <summary>Orders by when the task is due, so that the most past-due task comes first.</summary>
        public int CompareTo(object obj)
        {
            DTORequest other = obj as DTORequest;
            // Anything that is not a DTORequest, null included, sorts after this one.
            if (other == null) return -1;
            // The earlier nextScanTime comes first, so overdue tasks lead and tasks set to
            // MaxValue go last.
            return nextScanTime.CompareTo(other.nextScanTime);
        }

        #endregion

        #region Threshold and self-healing

        /// <summary>
        /// This defaults to true; the other threshold and self-healing values start at their type
        /// defaults.
        /// </summary>
        public bool Submit { get; set; } = true;
        public int PretRetryCount { get; set; }
        public int PostRetryCount { get; set; }
        public bool RemediationInProgress { get; set; }
        public int LastState { get; set; }
        public int CurrentState { get; set; }
        public T_SelfHealStatus SelfhealStatus { get; set; }
        public bool PreRetryEnabled { get; set; }
        public int MaxPreRetries { get; set; }
        public double PreRetryInterval { get; set; }
        public bool SHenabled { get; set; }
        public int SHCurrentCount { get; set; }
        public int SHMaxCount { get; set; }
        public double SHMaxCountInterval { get; set; }
        public int MaxPostRetries { get; set; }
        public double PostRetryInterval { get; set; }
        public string[] SHTargetStates { get; set; }
        public bool DeviceUnderDownTime { get; set; }
        public DateTime? SHBatchStartTm { get; set; }
        public string SHType { get; set; }
        public string SHServiceName { get; set; }
        public string SHSelectedScript { get; set; }
        public string SHCommandLine { get; set; }
        public int PauseAfterSH { get; set; }
        public string ScriptFileDigest { get; set; }

        public void setThresholdParam(string scanDetailName, ThresholdParams param)
        {
            // A second parameter for the same scan detail name replaces the first.
            thresholdParams[scanDetailName] = param;
        }

        /// <summary>The threshold settings by scan detail name.</summary>
        public Hashtable ThresholdParams
        {
            get { return thresholdParams; }
        }

        #endregion

        public string getObjectInfo()
        {
            StringBuilder info = new StringBuilder();
            info.AppendFormat("TaskID: {0}{1}\r\nServiceID: {2}\r\nModule: {3} ({4})\r\n", TaskID, sufStr, ServiceID, ImplementationClassName, DLLName);
            // A null lastScanTime formats as an empty string, as does a null schedulerType.
            info.AppendFormat("SchedulerType: {0}\r\nScanInterval: {1}\r\nNextScanTime (UTC): {2}\r\nLastScanTime (UTC): {3}\r\n",
                schedulerType, scanInterval, nextScanTime, lastScanTime);
            info.AppendFormat("ScanInProgress: {0}\r\nWorkerId: {1}\r\nFlaggedForDeletion: {2}\r\nCurrentState: {3}\r\nLastState: {4}",
                scanInProgress, workerId, flaggedForDeletion, CurrentState, LastState);
            // The history is read under its lock so that an UpdateScanTimeHistory running at the
            // same time cannot change the list while it is being enumerated.
            lock (scanTimeHistory)
            {
                foreach (DateTime t in scanTimeHistory) info.Append("\r\nScanned at (UTC): " + t);
            }
            return info.ToString();
        }
    }
}
