/*
 * Checks the agent's framework classes in-process, without the service or a server. The tests
 * cover how DTORequestBuilder turns the server's task and discovery job configurations into
 * DTORequests, how CheckConfigAdapter merges configuration signatures, and when a DTORequest is
 * due under interval, run-once and cron scheduling. They also check how requests sort and that
 * ApplianceConfig loads back what it saved. ApplianceConfig.Instance and
 * CheckConfigAdapter.Instance are shared singletons, so the test that adds an event handler
 * removes it again in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using dradaria.agent.controller;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.Communication.APC;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.Selfhealing;
using Xunit;
using static dradaria.agent.tests.TestSupport;

namespace dradaria.agent.tests
{
    public class FrameworkCoreTests
    {

        [Fact]
        public void BuildRequestTakesParametersThresholdsAndSelfHealing()
        {
            // Parameters, thresholds and self-healing settings are all set, so one build checks
            // how each part lands in the request.
            T_TaskConfig2 task = new T_TaskConfig2
            {
                TaskID = 12,
                ServiceID = 100,
                TargetURI = "127.0.0.1",
                LastState = 1,
                Parameter = new[]
                {
                    Value(Keys.CLASS_NAME, "dradaria.agent.module.tcp.GenericTcp"),
                    Value(Keys.DLL_NAME, "TCPModule.dll"),
                    Value(Keys.SCHEDULER_TYPE, Keys.SCHEDULER_INTERVAL_BASED),
                    Value(Keys.SCAN_INTERVAL, "5"),
                    Value(Keys.DEVICE_UNDER_DOWNTIME, "true"),
                },
                Threshold = new[]
                {
                    new T_ThresholdConfiguration
                    {
                        MonitoringTypeOn = 1, ProcessForState = 3, ScanDetailName = "ResponseTime",
                        Thresholds = new[] { new T_ThresholdBasicConfiguration { ValueLow = "0", ValueHigh = "100.5", State = 1 } }
                    }
                },
                SelfHealing = new[]
                {
                    Pair("ExecuteSelfHeal", "true"), Pair("SelfHealingType", "RunScript"), Pair("SelectedStatuses", "3,6"),
                    Pair("MaxNumberOfRetriesPerInterval", "2"), Pair("SelectedInterval", "600")
                }
            };

            // Builds the request straight from the server's task configuration, as the controller
            // would for a scan task.
            DTORequest request = DTORequestBuilder.BuildRequest(task);

            Assert.Equal(12, request.TaskID);
            Assert.Equal("dradaria.agent.module.tcp.GenericTcp", request.ImplementationClassName);
            Assert.Equal("TCPModule.dll", request.DLLName);
            // The target comes from the task's TargetURI field, not from a parameter, yet is read
            // back among the task parameters.
            Assert.Equal("127.0.0.1", request.getTaskParameter()[Keys.TARGET_URI]);
            // SCAN_INTERVAL 5 in the task becomes 300 in the request, that is 5 × 60.
            Assert.Equal(300, request.ActualScanInterval);
            Assert.True(request.DeviceUnderDownTime);
            Assert.Equal(1, request.LastState);
            // A new interval task that has never run is due at once.
            Assert.True(request.scanNow());
            // Thresholds are keyed by ScanDetailName, and ValueHigh, given as the text 100.5, is
            // read back as a decimal.
            ThresholdParams threshold = (ThresholdParams)request.ThresholdParams["ResponseTime"];
            Assert.Equal(100.5m, threshold.ThresholdValues[0].valueHigh);
            Assert.True(request.SHenabled);
            // SelfHealingType RunScript is expected in lower case.
            Assert.Equal("runscript", request.SHType);
            // SelectedStatuses 3,6 is split at the comma into strings, not numbers.
            Assert.Equal(new[] { "3", "6" }, request.SHTargetStates);
            Assert.Equal(2, request.SHMaxCount);
            // SelectedInterval 600 is kept as given, unlike the scan interval, which is scaled.
            Assert.Equal(600, request.SHMaxCountInterval);
        }

        [Fact]
        public void AVeritasDiscoveryJobWithASettingWithoutValueIsBuiltWithItsOtherSettings()
        {
            // VERITAS_PREFIX has a null value; the build must not fail on it and must still take
            // the directory.
            DTORequest request = DTORequestBuilder.BuildVeritasDiscoTaskRequest(new T_DiscoveryJobConfig
            {
                DiscoveryJobID = 31, Configs = new[] { Value("VERITAS_DIRECTORY", "../log"), Value("VERITAS_PREFIX", null) }
            }, "31");

            Assert.Equal("../log", request.getTaskParameter()["VERITAS_DIRECTORY"]);
        }

        [Fact]
        public void CheckConfigKeepsTheHighestValuePerTypeAndSkipsUnknownTypes()
        {
            List<CheckConfigAdapter.ConfigType> raised = new List<CheckConfigAdapter.ConfigType>();
            // Collects every config type the adapter raises, in the order raised.
            CheckConfigAdapter.NewCheckConfigDataReceivedEventHandler handler = (types, isXmpp) => raised.AddRange(types);
            CheckConfigAdapter.Instance.NewCheckConfigDataReceived += handler;
            try
            {
                // ScanModule appears twice, 1012 before 1011; the higher value must win even
                // though the lower comes later.
                T_KeyValuePair[] data =
                {
                    Pair("ScanModule", "1012"), Pair("NoSuchConfigType", "5"), Pair("ScanModule", "1011"), Pair("DiscoveryJob", "1033")
                };
                // DealWithCheckConfigData is private, so it is reached by reflection; false is the
                // isXmpp flag.
                typeof(CheckConfigAdapter).GetMethod("DealWithCheckConfigData", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(CheckConfigAdapter.Instance, new object[] { data, false });
            }
            finally
            {
                CheckConfigAdapter.Instance.NewCheckConfigDataReceived -= handler;
            }

            // Each known type is raised once, in the order first seen, and the unknown type raises
            // nothing and leaves no signature.
            Assert.Equal(new[] { CheckConfigAdapter.ConfigType.ScanModule, CheckConfigAdapter.ConfigType.DiscoveryJob }, raised.ToArray());
            string signatures = CheckConfigAdapter.Instance.GetConfigTypeSignatures();
            Assert.Contains("ScanModule = 1012", signatures);
            Assert.DoesNotContain("NoSuchConfigType", signatures);
        }

        [Fact]
        public void IntervalTaskIsDueOnlyWhenItsIntervalHasPassed()
        {
            DTORequest request = new DTORequest();
            request.setScheduler(Keys.SCHEDULER_INTERVAL_BASED);
            request.setScanInterval(3600);
            // A fresh request with a 3600 interval has no last scan, so it is due.
            Assert.True(request.scanNow());

            request.setScanStatus(true);
            // While a scan is in progress the request is not due.
            Assert.False(request.scanNow());
            request.scanCompleted();
            // Just completed, and 3600 seconds have not passed, so still not due.
            Assert.False(request.scanNow());

            request.setScanInterval(0);
            // With an interval of 0 no time has to pass, so it is due again at once.
            Assert.True(request.scanNow());
        }

        [Fact]
        public void RunOnceTaskRunsOnlyOnce()
        {
            DTORequest request = new DTORequest(new Hashtable());
            request.setScheduler(Keys.SCHEDULER_RUN_ONCE);
            Assert.True(request.scanNow());
            request.scanCompleted();
            // After one completion a run-once task is never due again.
            Assert.False(request.scanNow());
        }

        [Fact]
        public void CronTaskWaitsForItsNextFireTime()
        {
            DTORequest request = new DTORequest();
            request.setScheduler(Keys.SCHEDULER_CRON_BASED);
            // Midnight on 1 January of next year, in Quartz's
            // seconds-minutes-hours-day-month-weekday-year order, lies in the future, so the task
            // is not due.
            request.setCronString("0 0 0 1 1 ? " + (DateTime.UtcNow.Year + 1), true);
            Assert.False(request.scanNow());

            request.setCronString("* * * * * ?", true);
            // The new expression fires every second; 1100 ms ensures at least one fire time has
            // passed since it was set.
            System.Threading.Thread.Sleep(1100);
            Assert.True(request.scanNow());
        }

        [Fact]
        public void SortPutsTheMostPastDueTaskFirst()
        {
            DTORequest scannedNow = new DTORequest { TaskID = 1 };
            scannedNow.setScheduler(Keys.SCHEDULER_INTERVAL_BASED);
            scannedNow.setScanInterval(60);
            scannedNow.scanCompleted();
            DTORequest neverScanned = new DTORequest { TaskID = 2 };
            neverScanned.setScheduler(Keys.SCHEDULER_INTERVAL_BASED);
            neverScanned.setScanInterval(60);

            List<DTORequest> requests = new List<DTORequest> { scannedNow, neverScanned };
            // List.Sort without a comparer uses DTORequest's IComparable; the task never scanned
            // counts as most past due and comes first.
            requests.Sort();

            Assert.Equal(2, requests[0].TaskID);
        }

        [Fact]
        public void SavedConfigurationLoadsAgain()
        {
            ApplianceConfig config = ApplianceConfig.Instance;
            config.CustomerID = 314;
            config.ProbeRepositoryEndpoints = new ProbeRepositoryEndpointList();
            config.ProbeRepositoryEndpoints.SetRange(new List<ProbeRepositoryEndpoint> { new ProbeRepositoryEndpoint { Host = "probe1", Port = 10004 } });
            config.Save();

            // Load reads a new instance from the saved file, so the assertions check what was
            // written, not the singleton.
            ApplianceConfig loaded = ConfigFile.Load<ApplianceConfig>();

            Assert.Equal(314, loaded.CustomerID);
            Assert.Equal("probe1", loaded.ProbeRepositoryEndpoints[0].Host);
        }
    }
}
