/*
 * Runs SchedulingModule through a two-worker NThreadPool to check self-healing on threshold scans,
 * cron scheduling in RemoteTaskHandler, closing the pool, the busy-thread listing and the cleanup
 * done by ManagementTaskMaintenance. The static constructor runs once. It copies the test assembly
 * into the modules folder and writes heal.sh, which appends one line to the file named by its
 * first argument. Heals counts those lines in the marker file of each test instance. Each test
 * starts with status Ready, and Dispose sets Stop, closes the pool and deletes the marker. Tests
 * also change the shared StatusMachine, SharedObjects, ApplianceConfig and config files, and
 * restore some of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using dradaria.agent.controller;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.Selfhealing;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using log4net;
using log4net.Appender;
using Xunit;
using static dradaria.agent.tests.TestSupport;

namespace dradaria.agent.tests
{
    public class SchedulingTests : IDisposable
    {
        /// <summary>
        /// Every setImplementationClass call and the copy made by the static constructor use this
        /// file name, so the three must match.
        /// </summary>
        private const string ModuleDll = "SchedulingModule.dll";
        /// <summary>
        /// A unique path per test instance keeps the heal counts of different tests apart. ScanTask
        /// hands it to heal.sh through CommandLineParameters.
        /// </summary>
        private readonly string marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".healed");
        /// <summary>
        /// OccupyEveryWorker fills both workers, and Scan needs one of them to be free.
        /// </summary>
        private readonly NThreadPool pool = new NThreadPool(2, "ScanTaskThreadPool");

        static SchedulingTests()
        {
            // The copy goes to a "modules" folder beside the base directory. Overwriting replaces
            // any copy left by an earlier run.
            string modules = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "modules");
            Directory.CreateDirectory(modules);
            File.Copy(typeof(SchedulingModule).Assembly.Location, Path.Combine(modules, ModuleDll), true);
            Directory.CreateDirectory(Remediate.ScriptDirectory);
            string script = Path.Combine(Remediate.ScriptDirectory, "heal.sh");
            // Each run of the script appends "healed" to the file given as $1, so one script run
            // adds exactly one line to the marker.
            File.WriteAllText(script, "#!/bin/sh\necho healed >> \"$1\"\n");
            // The script must be executable before any test asks for it. Waiting for chmod to exit
            // ensures this.
            Process.Start("chmod", "+x " + script).WaitForExit();
        }

        public SchedulingTests()
        {
            StatusMachine.Instance.Status = AgentStatus.Ready;
        }

        public void Dispose()
        {
            // The status is set to Stop before Close, the same order the pool-closing test uses.
            StatusMachine.Instance.Status = AgentStatus.Stop;
            pool.Close();
            File.Delete(marker);
        }

        [Fact]
        public void AValueCrossingItsThresholdRunsTheScriptAndHoldsTheResultForThePostRetries()
        {
            // Two post-retries replace the default of one. The other settings come from the
            // defaults in ScanTask.
            DTORequest task = ScanTask("RetryMonitoringCountAfterSelfHeal", "2");

            // 95.5 falls in the 80–100 band, so the state is Failed. The script runs once and
            // SHCurrentCount becomes 1. Submit is false because the result is held for the
            // post-retries.
            T_DataWithState data = Scan(task, "95.5").GetDataWithState()[0];
            Assert.Equal((int)Constant.eCategoryState.Failed, task.CurrentState);
            Assert.Equal((int)Constant.eCategoryState.Failed, data.ScanDetails[0].State);
            Assert.Equal(1, Heals());
            Assert.Equal(RemediationKeys.SH_SUCCESS, data.SelfHealing.SelfHealStatus);
            Assert.Equal("heal.sh", data.SelfHealing.SelfHealTypeDetail);
            Assert.Equal(1, task.SHCurrentCount);
            Assert.False(task.Submit);

            // A second failing scan counts as post-retry 1 of 2 and does not run the script again.
            Scan(task, "95.5");
            Assert.Equal(1, Heals());
            Assert.Equal(1, task.PostRetryCount);
            Assert.False(task.Submit);

            // 20 falls in the 0–80 band, so the state is Normal. The held SH_SUCCESS status goes
            // out with this result, remediation ends and LastState becomes Normal.
            data = Scan(task, "20").GetDataWithState()[0];
            Assert.Equal((int)Constant.eCategoryState.Normal, task.CurrentState);
            Assert.Equal(RemediationKeys.SH_SUCCESS, data.SelfHealing.SelfHealStatus);
            Assert.True(task.Submit);
            Assert.False(task.RemediationInProgress);
            Assert.Equal((int)Constant.eCategoryState.Normal, task.LastState);
        }

        [Fact]
        public void NoSelfHealingRunsInTheDowntimeWindow()
        {
            DTORequest task = ScanTask();
            // The window runs from one hour ago to one hour ahead, so the scan below falls inside
            // it. The saved file is deleted in the finally block so that later tests are not in
            // downtime.
            ConfigFile.Save(new DownTimeHandler { Start = DateTime.Now.AddHours(-1), End = DateTime.Now.AddHours(1) });
            try
            {
                Scan(task, "95");
            }
            finally
            {
                File.Delete(ConfigFile.PathOf("DownTimeHandler.xml"));
            }
            // No script run happened, and the failing result is submitted at once.
            Assert.Equal(0, Heals());
            Assert.True(task.Submit);
        }

        [Fact]
        public void PreRetriesComeBeforeTheSelfHealing()
        {
            // Enables one pre-retry, with an interval of 30, before any self-healing.
            DTORequest task = ScanTask("RetryMonitoringBeforeSelfHeal", "true", "RetryMonitoringCountBeforeSelfHeal", "1",
                "RetryMonitoringIntervalBeforeSelfHeal", "30");

            // The first failing scan uses up the single pre-retry. The result is held and no
            // script runs.
            Scan(task, "90");
            Assert.Equal(1, task.PretRetryCount);
            Assert.False(task.Submit);
            Assert.Equal(0, Heals());

            // With the pre-retries used up, the next failing scan runs the script.
            Scan(task, "90");
            Assert.Equal(1, Heals());
            Assert.Equal(1, task.SHCurrentCount);
        }

        [Fact]
        public void AFailedServiceRestartIsReportedAndCountsTowardsTheMaxPerInterval()
        {
            // Restarting "agent-test-service" is expected to fail here. No post-retries are set,
            // so the result is submitted at once.
            DTORequest task = ScanTask("SelfHealingType", "RestartService", "SelectedService", "agent-test-service",
                "RetryMonitoringCountAfterSelfHeal", "0");

            T_SelfHealStatus status = Scan(task, "99").GetDataWithState()[0].SelfHealing;
            Assert.Equal(RemediationKeys.SH_FAILED, status.SelfHealStatus);
            Assert.Equal("agent-test-service", status.SelfHealTypeDetail);
            Assert.True(task.Submit);

            // A normal scan comes between the two failing ones. The earlier failed restart has
            // already used the single attempt allowed per 3600 s interval, so the next failure
            // reports SH_MAXRETRIESREACHED and SHCurrentCount stays at 1.
            Scan(task, "10");
            status = Scan(task, "99").GetDataWithState()[0].SelfHealing;
            Assert.Equal(RemediationKeys.SH_MAXRETRIESREACHED, status.SelfHealStatus);
            Assert.Equal(1, task.SHCurrentCount);
            Assert.True(task.Submit);
        }

        [Fact]
        public void AManagementTaskIsScheduledFiresOnAWorkerNotWhileItRunsAndIsRemoved()
        {
            WithRemoteTaskHandler(handler =>
            {
                // The cron fires every 2 s, while a run of the module takes 2.5 s. If a trigger
                // started a run while the previous one was still busy, "Overlapped" would be set.
                DTORequest task = ManagementTask(4711, "0/2 * * * * ?");
                handler.GetTaskTable()["4711"] = task;

                // ProcessTasks moves the task out of the task table into the schedule, which is
                // keyed by the task id as a string.
                handler.ProcessTasks();
                Assert.False(handler.GetTaskTable().ContainsKey("4711"));
                Assert.True(handler.GetNextExecutionTime().ContainsKey("4711"));
                Assert.True(Eventually(() => (task.getTaskParameter()["Runs"] as int? ?? 0) >= 2));
                Assert.False(task.getTaskParameter().ContainsKey("Overlapped"));

                // A task flagged for deletion is put back into the table, and the next
                // ProcessTasks drops its schedule.
                task.setFlaggedForDeletion(true);
                handler.GetTaskTable()["4711"] = task;
                handler.ProcessTasks();
                Assert.False(handler.GetNextExecutionTime().ContainsKey("4711"));
            });
        }

        [Fact]
        public void AScheduledTaskThatFoundEveryWorkerBusyRunsOnALaterTrigger()
        {
            WithRemoteTaskHandler(handler =>
            {
                // Both workers are busy for 2.5 s while the cron fires every second. The test
                // passes only if a trigger after the workers are free still runs the task.
                OccupyEveryWorker();
                DTORequest task = ManagementTask(4713, "0/1 * * * * ?"); // its first triggers fire while every worker is busy
                handler.GetTaskTable()["4713"] = task;
                handler.ProcessTasks();

                Assert.True(Eventually(() => (task.getTaskParameter()["Runs"] as int? ?? 0) >= 1));
            });
        }

        [Fact]
        public void TheAgentMonitorListsTheBusyWorkersOfTheRemoteTaskPoolToo()
        {
            // The shared pools are saved, replaced by a one-worker scan pool and this test's pool,
            // and restored in the finally block.
            NThreadPool scanPool = SharedObjects.instance.taskThreadPool, remotePool = SharedObjects.instance.remoteTaskThreadPool;
            SharedObjects.instance.taskThreadPool = new NThreadPool(1, "ScanTaskThreadPool");
            SharedObjects.instance.remoteTaskThreadPool = pool;
            try
            {
                OccupyEveryWorker();

                // OccupyEveryWorker numbers its tasks from 4720, so the first busy remote worker
                // shows up in the listing.
                Assert.Contains("TaskId: 4720", new RemotingObject().GetBusyThreads("*"));
            }
            finally
            {
                SharedObjects.instance.taskThreadPool = scanPool;
                SharedObjects.instance.remoteTaskThreadPool = remotePool;
            }
        }

        [Fact]
        public void ClosingThePoolEndsEveryBusyWorker()
        {
            OccupyEveryWorker();
            // Reads the private mThread of each busy worker so that the test can join those
            // threads after Close.
            FieldInfo thread = typeof(NWorkerThread).GetField("mThread", BindingFlags.NonPublic | BindingFlags.Instance);
            Thread[] workers = pool.GetBusyThreadTable().Values.Cast<NWorkerThread>().Select(w => (Thread)thread.GetValue(w)).ToArray();
            StatusMachine.Instance.Status = AgentStatus.Stop;

            pool.Close();

            Assert.True(workers.Length > 1);
            // The timeout of 2000 ms is shorter than the 2.5 s a task takes, so a successful join
            // shows that Close ended the threads.
            Assert.All(workers, w => Assert.True(w.Join(2000))); // before their tasks would have ended
        }

        [Fact]
        public void ARemoteTaskWhoseSchedulesChangeFiresOnlyOnTheNewOnes()
        {
            WithRemoteTaskHandler(handler =>
            {
                // The same task id is processed twice. The first time it has a far-future cron and
                // a 2 s cron; the second time it has only the far-future one.
                foreach (T_KeyValuePair[] schedules in new[]
                {
                    new[] { Pair(Keys.SCHEDULER_CRON_BASED, "0 0 0 1 1 ? 2099"), Pair(Keys.SCHEDULER_CRON_BASED, "0/2 * * * * ?") },
                    new[] { Pair(Keys.SCHEDULER_CRON_BASED, "0 0 0 1 1 ? 2099") }
                })
                {
                    DTORequest task = DTORequestBuilder.BuildRemoteTaskRequest(new T_RemoteExecutionTask2
                    {
                        RemoteExecutionTaskID = 7106, ExecuteTargets = new T_TargetConfig[0], Schedules = schedules,
                        Properties = new[] { Value("Status", "Pending"), Value("RemoteExecutionType", "Script") }
                    });
                    task.setImplementationClass(typeof(SchedulingModule).FullName, ModuleDll);
                    handler.GetTaskTable()["7106"] = task;
                    handler.ProcessTasks();
                }

                // A next execution in 2099 shows that the 2 s schedule was dropped when the
                // schedules changed.
                Assert.Equal(2099, handler.GetNextExecutionTime()["7106"].Year);
            });
        }

        [Fact]
        public void ManagementTaskMaintenanceReportsAnExitedProcessWithItsSavedOutput()
        {
            // "true" exits at once, which gives the id of a process that has already exited.
            Process exited = Process.Start("true");
            exited.WaitForExit();
            // Writes the saved stdout for execution 4712 so that the maintenance check has output
            // to report.
            string stdout = ProcessMonitor.SavedOutputPath(4712, "stdout");
            Directory.CreateDirectory(Path.GetDirectoryName(stdout));
            File.WriteAllText(stdout, "cleaned up");
            ManagementTaskMaintenance maintenance = ManagementTaskMaintenance.Instance;
            AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(SchedulingTests)));
            ManagementTaskMaintenanceConfig.Instance.AddRecord(new ManagementTaskMaintenanceConfig.ProcessStatusInfo
            {
                ProcessID = exited.Id, RemoteExecutionID = 4712, DeviceURI = "127.0.0.1", Timeout = 60
            }, logger);
            // A MemoryAppender captures the log, and it is removed from the root logger in the
            // finally block.
            MemoryAppender log = new MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(log);
            try
            {
                // Calls the private CheckStatus directly through reflection, with a null argument.
                typeof(ManagementTaskMaintenance).GetMethod("CheckStatus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(maintenance, new object[] { null });
            }
            finally
            {
                ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.RemoveAppender(log);
                File.Delete(stdout);
            }

            Assert.DoesNotContain(ManagementTaskMaintenanceConfig.Instance.GetRecords(logger).Cast<ManagementTaskMaintenanceConfig.ProcessStatusInfo>(), r => r.RemoteExecutionID == 4712);
            // The exited process's record is removed, and its saved output appears in the log.
            Assert.Contains(log.GetEvents(), e => e.RenderedMessage.Contains("|||||Output:cleaned up"));
        }

        /// <summary>Runs the test against a started RemoteTaskHandler on the pool (no start delay), and stops it.</summary>
        private void WithRemoteTaskHandler(Action<RemoteTaskHandler> test)
        {
            // A start delay of zero lets ProcessTasks schedule work without waiting.
            ApplianceConfig.Instance.RemoteTaskHandlerStartDelayMinutes = 0;
            RemoteTaskHandler handler = new RemoteTaskHandler(pool);
            handler.Start();
            try
            {
                test(handler);
            }
            finally
            {
                handler.Stop();
            }
        }

        private static DTORequest ManagementTask(int id, string cron)
        {
            // The scheduler type is cron-based, and the cron expression comes from the caller.
            DTORequest task = DTORequestBuilder.BuildManagementTaskRequest(new T_ManagementTask
            {
                TaskType = "WSUSServerCleanUp",
                TaskID = id,
                Properties = new[] { Value(Keys.SCHEDULER_TYPE, Keys.SCHEDULER_CRON_BASED), Value(Keys.REMOTE_SCHEDULE, cron) }
            });
            task.setImplementationClass(typeof(SchedulingModule).FullName, ModuleDll);
            return task;
        }

        /// <summary>Every worker the pool may have runs a 2.5 s task (task ids from 4720 on).</summary>
        private void OccupyEveryWorker()
        {
            NWorkerThread worker;
            // Takes workers until getWorkerThread returns null, so every free worker gets a task,
            // numbered 4720, 4721 and so on.
            for (int id = 4720; (worker = pool.getWorkerThread()) != null; id++)
            {
                DTORequest busy = new DTORequest { TaskID = id };
                busy.setImplementationClass(typeof(SchedulingModule).FullName, ModuleDll);
                // These requests have no "cpu" parameter, so each takes the module's 2.5 s path.
                Assert.True(worker.ProcessRequest(busy));
            }
        }

        private DTORequest ScanTask(params string[] selfHealing)
        {
            // Defaults for self-healing: run heal.sh with the marker as its argument, one attempt
            // per 3600 s interval and one post-retry.
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "ExecuteSelfHeal", "true" }, { "SelfHealingType", "Script" }, { "SelectedScript", "heal.sh" },
                { "CommandLineParameters", marker }, { "SelectedStatuses", "3,6" }, { "MaxNumberOfRetriesPerInterval", "1" },
                { "SelectedInterval", "3600" }, { "RetryMonitoringCountAfterSelfHeal", "1" }, { "RetryMonitoringIntervalAfterSelfHeal", "30" }
            };
            // The arguments come as key/value pairs that override the defaults. An odd count
            // throws on the missing value.
            for (int i = 0; i < selfHealing.Length; i += 2) settings[selfHealing[i]] = selfHealing[i + 1];
            // Task 4700 checks the "cpu" scan detail against two bands: 0–80 is Normal and 80–100
            // is Failed.
            return DTORequestBuilder.BuildRequest(new T_TaskConfig2
            {
                TaskID = 4700, ServiceID = 1, TargetURI = "127.0.0.1", LastState = (int)Constant.eCategoryState.Normal,
                Parameter = new[] { Value(Keys.CLASS_NAME, typeof(SchedulingModule).FullName), Value(Keys.DLL_NAME, ModuleDll),
                    Value(Keys.SCHEDULER_TYPE, Keys.SCHEDULER_INTERVAL_BASED), Value(Keys.SCAN_INTERVAL, "5") },
                Threshold = new[] { new T_ThresholdConfiguration { MonitoringTypeOn = 1, ProcessForState = 1, ScanDetailName = "cpu",
                    Thresholds = new[] { Band("0", "80", (int)Constant.eCategoryState.Normal), Band("80", "100", (int)Constant.eCategoryState.Failed) } } },
                SelfHealing = settings.Select(s => new T_KeyValuePair { Key = s.Key, Value = s.Value }).ToArray()
            });
        }

        /// <summary>
        /// Sets the value the module reports, runs the task on a free worker, waits until no worker
        /// is busy and returns the response the module stored. The Assert fails when no worker is
        /// free.
        /// </summary>
        private DTOResponse Scan(DTORequest task, string cpu)
        {
            task.getTaskParameter()["cpu"] = cpu;
            Assert.True(pool.getWorkerThread().ProcessRequest(task));
            Assert.True(Eventually(() => pool.GetBusyThreadTable().Count == 0));
            return (DTOResponse)task.getTaskParameter()["Response"];
        }

        private int Heals()
        {
            return File.Exists(marker) ? File.ReadAllLines(marker).Length : 0;
        }

        private static T_ThresholdBasicConfiguration Band(string low, string high, int state)
        {
            return new T_ThresholdBasicConfiguration { ValueLow = low, ValueHigh = high, State = state };
        }
    }
}
