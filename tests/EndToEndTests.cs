using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using dradaria.agent.controller;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using log4net.Appender;
using Xunit;
using static dradaria.agent.tests.TestSupport;

namespace dradaria.agent.tests
{
    /// <summary>The programs as they start: the service against the stand-in central server, and TestMain.</summary>
    public class EndToEndTests : IDisposable
    {
        private static readonly string[] BaseData =
        {
            "applianceSelfRegistration", "GetConfig.Appliance", "isConfigRequired", "ListModules",
            "SendApplianceRestartedMessage", "getTaskStateStatusPriority"
        };
        private readonly StandIn server = new StandIn();
        /// <summary>
        /// Port 0 lets the system pick a free port; ScanTaskAgainstTheDevice reads the chosen one
        /// from LocalEndpoint once Start has run.
        /// </summary>
        private readonly TcpListener device = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Set by StartService and cleared by StopService, so Dispose stops only a service that is
        /// still running.
        /// </summary>
        private AgentService service;

        public EndToEndTests()
        {
            foreach (string name in BaseData)
            {
                // File.Copy without overwrite throws if the file is already in the data folder.
                File.Copy(Path.Combine(TestSupport.RepoRoot, "stubs", "server", "data", name + ".xml"), Path.Combine(server.Data, name + ".xml"));
            }
            string appliance = Path.Combine(server.Data, "GetConfig.Appliance.xml"); // the server's settings: work timer every 500 ms
            // Only that exact text is replaced, at every place it occurs; a data file holding
            // another value keeps it.
            File.WriteAllText(appliance, File.ReadAllText(appliance).Replace("<string>10000</string>", "<string>500</string>"));
            server.Reply("CheckConfig", new[] { Pair("Appliance", DateTime.Now.Ticks.ToString()) }); // new to the agent
            string modules = Path.Combine(server.Data, "files", "modules");
            Directory.CreateDirectory(modules);
            foreach (string dll in Directory.GetFiles(Path.Combine(TestSupport.RepoRoot, "out", "stubs", "modules"), "*.dll"))
            {
                File.Copy(dll, Path.Combine(modules, Path.GetFileName(dll)));
            }
            // The singleton keeps whatever earlier tests left, so the work timer and a new free
            // monitor port are set again for each test.
            ApplianceConfig.Instance.WorkScheduler = 500;
            ApplianceConfig.Instance.AgentMonitorPort = FreePort();
            device.Start();
        }

        public void Dispose()
        {
            // The service stops first, so its workers stop using the device and server before
            // those close.
            StopService();
            device.Stop();
            server.Dispose();
        }

        /// <summary>The activation key: the stand-in server, appliance id -1, type 1.</summary>
        private string Key
        {
            get { return Convert.ToBase64String(Encoding.ASCII.GetBytes("http://127.0.0.1:" + server.Port + "|-1|1")); }
        }

        private void StartService(bool registered)
        {
            // Reset because the singleton may still hold true from an earlier test;
            // SelfRegistrationComesBeforeTheControllerStarts checks that it is true again after
            // registering.
            ApplianceConfig.Instance.CompletedRegistration = false;
            service = new AgentService();
            // OnStart is nonpublic, so it is reached by reflection; the arguments are the same
            // key=value pairs the console launcher test passes on its command line.
            typeof(AgentService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(service, new object[] { new[] { "key=" + Key, "username=agent", "password=secret", "Registered=" + (registered ? "1" : "0") } });
        }

        private void StopService()
        {
            if (service == null) return;
            typeof(AgentService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            service = null;
            // log4net is configured again from log4net.config beside the test binaries, so the
            // next test starts with that setup whatever the service or a test changed.
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config")));
        }

        /// <summary>The running agent's remoting object, as the Agent Monitor reaches it.</summary>
        private static IRemotingObject AgentMonitor()
        {
            // Activator.GetObject only builds a proxy for the tcp URL on the configured monitor
            // port; nothing connects until a method is called, so a refused connection shows at
            // the first call.
            return (IRemotingObject)Activator.GetObject(typeof(IRemotingObject),
                "tcp://127.0.0.1:" + ApplianceConfig.Instance.AgentMonitorPort + "/RemotingObject");
        }

        /// <summary>The server's scan task list: one GenericTcp task against the device this test opens.</summary>
        private void ScanTaskAgainstTheDevice()
        {
            // The port is taken from the listener, so the scan reaches AnswerPong; PING is the
            // command sent and PONG the string that must come back.
            server.Reply("getTaskList", new[] { new T_TaskConfig2 { TaskID = 1001, ServiceID = 100, TargetURI = "127.0.0.1",
                Parameter = new[]
                {
                    Value(Keys.SCAN_INTERVAL, "1"), Value(Keys.PORT, ((IPEndPoint)device.LocalEndpoint).Port.ToString()),
                    Value(Keys.TIMEOUT_VAL, "30"), Value(Keys.SEND_CMD_STRING, "PING"), Value(Keys.VALIDATING_STRING, "PONG")
                } } });
        }

        /// <summary>The device answers each connection's command with PONG, after the delay.</summary>
        private void AnswerPong(int delayMilliseconds)
        {
            // Accepts one connection asynchronously; the callback runs on a thread-pool thread,
            // apart from the test.
            device.BeginAcceptTcpClient(result =>
            {
                // Stopping the listener in Dispose completes the pending accept with
                // ObjectDisposedException, which the catch below swallows to end the chain.
                try
                {
                    using (TcpClient client = device.EndAcceptTcpClient(result))
                    {
                        // One Read takes the command, up to 256 bytes; its content is not checked.
                        client.GetStream().Read(new byte[256], 0, 256);
                        Thread.Sleep(delayMilliseconds);
                        client.GetStream().Write(Encoding.ASCII.GetBytes("PONG\r\n"), 0, 6);
                    }
                    // Re-armed only after the previous client is closed, so connections are served
                    // one at a time and a second scan waits behind a delayed first one.
                    AnswerPong(delayMilliseconds);
                }
                catch (ObjectDisposedException)
                {
                }
            }, null);
        }

        [Fact]
        public void ServiceStartRunsTheServersScanTaskAndTheStandInStoresItsResult()
        {
            // The task list and the device are ready before the service starts, so the first
            // getTaskList already returns the task.
            ScanTaskAgainstTheDevice();
            AnswerPong(0);

            StartService(true);

            // submitScanResults-1 is the first scan result body stored; State Normal means the
            // device's answer matched the validating string.
            T_DataWithState result = (T_DataWithState)server.Received<T_Data[]>("submitScanResults-1")[0];
            Assert.Equal(1001, result.TaskID);
            Assert.Equal((int)Constant.eCategoryState.Normal, result.State);
        }

        [Fact]
        public void SelfRegistrationComesBeforeTheControllerStarts()
        {
            StartService(false);

            Assert.Equal("Agent", server.Received<T_ApplianceRegistration>("applianceSelfRegistration-1").ApplianceType);
            server.Received<T_KeyValuePair[]>("applianceLogin-1");
            // Less than or equal, because two writes close together can share a timestamp at the
            // file system's resolution.
            Assert.True(File.GetLastWriteTimeUtc(Path.Combine(server.Data, "received", "applianceSelfRegistration-1.xml"))
                <= File.GetLastWriteTimeUtc(Path.Combine(server.Data, "received", "applianceLogin-1.xml")));
            Assert.True(ApplianceConfig.Instance.CompletedRegistration);
            Assert.Equal(1, ApplianceConfig.Instance.ApplianceID);
            // the controller starts on the timer's thread; it has started once the server's settings came through its timers
            Assert.True(Eventually(() => StatusMachine.Instance.Status == AgentStatus.ConfigUpdated));
        }

        [Fact]
        public void ASelfRegistrationNoServerAnswersIsRetriedAndNotTakenForARefusal()
        {
            ServerConfig.Instance.Port = FreePort(); // nothing listens there
            service = new AgentService();
            // OnSelfRegTimer is called below without OnStart, so these private fields are filled
            // by reflection first: a timer whose callback does nothing and an UninstallTime of
            // DateTime.MinValue.
            typeof(AgentService).GetField("SelfRegTimer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, new Timer(state => { }));
            typeof(AgentService).GetField("UninstallTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, DateTime.MinValue);
            MemoryAppender log = new MemoryAppender();
            // The MemoryAppender collects the log events so the exact retry message can be
            // matched.
            log4net.Config.BasicConfigurator.Configure(log);

            typeof(AgentService).GetMethod("OnSelfRegTimer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { null });

            Assert.Contains(log.GetEvents(), e => e.RenderedMessage == "SelfReg: Registration failed, retrying in 30 minutes");
            Assert.Null(typeof(AgentService).GetField("controller", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)); // no uninstall
        }

        [Fact]
        public void RemoteExecutionTaskRunsOnItsSchedule()
        {
            // In Quartz cron syntax 0/2 in the seconds field fires at every even second, so the
            // task runs repeatedly within a few seconds.
            server.Reply("getRemoteExecutionTaskList", new T_RemoteExecutionTask[] { new T_RemoteExecutionTask2
            {
                RemoteExecutionTaskID = 5001, DeviceURIs = "127.0.0.1", ExecuteTargets = new T_TargetConfig[0], Files = new T_RemoteExecutionTaskFile[0],
                Properties = new[] { Value("Status", "Pending"), Value("RemoteExecutionType", "Script"), Value("CommandLine", "echo ran") },
                Schedules = new[] { Pair(Keys.SCHEDULER_CRON_BASED, "0/2 * * * * ?") }
            } });

            StartService(true);

            // The first two stored result bodies must both come from task 5001, which shows the
            // schedule fired more than once.
            foreach (string name in new[] { "submitRemoteExecutionResults-1", "submitRemoteExecutionResults-2" })
            {
                T_RemoteExecutionTaskResult result = server.Received<T_RemoteExecutionTaskResult[]>(name)[0];
                Assert.Equal(5001, result.RemoteExecutionTaskID);
                // The device result is cast to T_ActivityResult2 to read the Message holding the
                // echo output.
                Assert.Contains("ran", ((T_ActivityResult2)result.DeviceResults[0]).Message);
            }
        }

        [Fact]
        public void AgentMonitorGetsTheScanTaskListOverRemoting()
        {
            ScanTaskAgainstTheDevice();
            AnswerPong(0);
            StartService(true);
            // Waiting for the first stored scan result means the task list has been loaded before
            // the monitor is asked.
            server.Received<T_Data[]>("submitScanResults-1");

            IRemotingObject monitor = AgentMonitor();

            Assert.Equal(1, monitor.GetScanTaskCount());
            Assert.Contains("TaskID: 1001", monitor.GetScanTasks("*"));
        }

        [Fact]
        public void AnActionTaskListedAgainIsStillCounted()
        {
            server.Reply("getRemediationTaskList", new[] { Action(6001) });
            StartService(true);
            // The first list must be in place, with a count of 1, before the second one is served.
            Assert.True(Eventually(() => StatusMachine.Instance.Status == AgentStatus.ConfigUpdated)); // the controller has started
            IRemotingObject monitor = AgentMonitor();
            Assert.True(Eventually(() => monitor.GetActionTaskCount() == 1));
            // 6001 is in both lists; a final count of 2 means the relisted task was neither
            // dropped nor counted twice.
            server.Reply("getRemediationTaskList", new[] { Action(6001), Action(6002) }); // 6001 listed again, then a new one
            // The task list is replaced before isConfigRequired and CheckConfig announce the
            // change, so whatever the agent fetches in response is already the new list.
            server.Reply("isConfigRequired", new[] { Pair("actiontask", "true") });
            server.Reply("CheckConfig", new[] { Pair("ActionTask", DateTime.Now.Ticks.ToString()) });

            // Called directly instead of waiting for the agent's own check.
            CheckConfigAdapter.Instance.CheckConfig(null);

            Assert.True(Eventually(() => monitor.GetActionTasks("*").Contains("TaskID: 6002")));
            Assert.Equal(2, monitor.GetActionTaskCount());
        }

        private static T_Action Action(int id)
        {
            return new T_Action { ActionID = id, ActionName = "Restart", ActionType = "Script",
                Parameters = new[] { new T_Parameter { TaskID = id, PKey = "CommandLine", PValue = "echo" } } };
        }

        [Fact]
        public void ServiceStopEndsTheWorkerThreads()
        {
            ScanTaskAgainstTheDevice();
            // The device holds each reply for 20000 ms, so the scan's worker is still busy when
            // the service stops.
            AnswerPong(20000);
            StartService(true);
            Hashtable busy = null;
            // busy is assigned inside the condition, so the table that met it is kept for the next
            // step.
            Assert.True(Eventually(() => SharedObjects.instance.taskThreadPool != null
                && (busy = SharedObjects.instance.taskThreadPool.GetBusyThreadTable()).Count > 0));
            NWorkerThread worker = null;
            // Any busy worker will do; the loop keeps the last one enumerated.
            foreach (NWorkerThread w in busy.Values) worker = w;
            // mThread is private; reading it lets the test join the worker's actual thread after
            // the stop.
            Thread thread = (Thread)typeof(NWorkerThread).GetField("mThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(worker);

            StopService();

            Assert.Equal(AgentStatus.Stop, StatusMachine.Instance.Status);
            // 5000 ms is well below the device's 20000 ms delay, so the join succeeds only if the
            // stop ends the thread instead of waiting for the reply.
            Assert.True(thread.Join(5000));
        }

        [Fact]
        public void TheConsoleLauncherStopsTheControllerOnCtrlCAndExits()
        {
            // Mono hands Ctrl-C to a program only on a terminal: script gives the launcher one, and Ctrl-C is typed into it
            ProcessStartInfo start = new ProcessStartInfo("script", "-qfec \"mono ControllerMain.exe key=" + Key + " username=agent password=secret Registered=1\" /dev/null")
            {
                WorkingDirectory = Path.Combine(TestSupport.RepoRoot, "out", "bin"), UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            // MONO_IOMAP=all lets Mono resolve paths regardless of case and slash direction, so
            // Windows-style paths in the programs work here.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            StringBuilder output = new StringBuilder();
            // Output lines arrive on another thread, so reading and appending share the lock on
            // the StringBuilder.
            Func<string> printed = () => { lock (output) return output.ToString(); };
            // the launcher saves its configuration in the install tree's out/config: it runs on a fresh one, and what was there is put back
            string config = Path.Combine(TestSupport.RepoRoot, "out", "config"), kept = config + ".kept";
            // kept holds the existing configuration until the finally block puts it back.
            if (Directory.Exists(config)) Directory.Move(config, kept);
            using (Process launcher = Process.Start(start))
            {
                try
                {
                    launcher.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                    launcher.BeginOutputReadLine();
                    // A longer wait than the default, as a whole Mono process must start and reach
                    // the server.
                    Assert.True(Eventually(() => printed().Contains("Controller started"), 60));

                    // \x03 is the Ctrl-C character; typed into the pseudo-terminal it reaches the
                    // launcher as an interrupt.
                    launcher.StandardInput.Write('\x03');
                    launcher.StandardInput.Flush();

                    Assert.True(launcher.WaitForExit(30000));
                    // The call without a timeout also waits until the redirected output has been
                    // read to its end, so printed() holds the last lines.
                    launcher.WaitForExit();
                    Assert.Contains("Agent Stopped.", printed());
                }
                finally
                {
                    // Kills the launcher if an assertion failed before it exited, then removes the
                    // fresh configuration so the kept one can move back.
                    if (!launcher.HasExited) launcher.Kill();
                    if (Directory.Exists(config)) Directory.Delete(config, true);
                    if (Directory.Exists(kept)) Directory.Move(kept, config);
                }
            }
        }

        [Fact]
        public void TestMainRunsTheVeritasModuleOnTheJobLogFolder()
        {
            // The modules folder beside the test binaries; the copy overwrites a DLL left by an
            // earlier run.
            string modules = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "modules");
            Directory.CreateDirectory(modules);
            File.Copy(Path.Combine(TestSupport.RepoRoot, "out", "stubs", "modules", "VeritasModule.dll"), Path.Combine(modules, "VeritasModule.dll"), true);
            string folder = "/Documents and Settings/Administrator/Desktop"; // TestMain's C:\Documents and Settings\Administrator\Desktop
            Directory.CreateDirectory(folder);
            // A unique name keeps this log apart from others in the folder; its text holds Failed,
            // which the Veritas stub's default search string Fail matches without regard to case,
            // and a file written now lies within the default 1440-minute window.
            string jobLog = Path.Combine(folder, "bex" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(jobLog, "Job ended: Failed");
            try
            {
                // TestMain's Main is nonpublic, so it is looked up in GenericTest's assembly and
                // invoked by reflection with no arguments.
                Type testMain = typeof(dradaria.agent.test.GenericTest).Assembly.GetType("dradaria.agent.test.TestMain");
                testMain.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });

                string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "log", "agent.log");
                // FileShare.ReadWrite lets the log be read while the logger may still hold it open
                // for writing.
                using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    // The Veritas stub reports failed logs as Failed jobs: followed by their file
                    // names, comma-separated.
                    Assert.Contains("Failed jobs: " + Path.GetFileName(jobLog), reader.ReadToEnd());
                }
            }
            finally
            {
                // Only the job log is removed; the folder and the copied DLL stay.
                File.Delete(jobLog);
            }
        }
    }
}
