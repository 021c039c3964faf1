/*
 * Runs ServerProxy, DataSender, TaskHandler and CheckConfigAdapter against a StandIn server on
 * 127.0.0.1. Reply registers the answer StandIn gives for a method name. Received returns what a
 * call sent, keyed by the method name and a call number such as "-1" for the first call. Tests
 * also change the ServerConfig, CredentialsConfig and StatusMachine singletons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using CentralServer;
using dradaria.agent.controller;
using dradaria.agent.framework;
using dradaria.agent.framework.AppProtection;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using Xunit;
using static dradaria.agent.tests.TestSupport;

namespace dradaria.agent.tests
{
    /// <summary>The server link against the stand-in central server on 127.0.0.1 (a free port, a fresh data folder).</summary>
    public class ServerLinkTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own server, and
        /// Dispose shuts it down.
        /// </summary>
        private readonly StandIn server = new StandIn();

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void CallsGiveTheServersAnswer()
        {
            server.Reply("applianceSelfRegistration", new[] { Pair("applianceID", "$applianceID"), Pair("message", "Registered") });
            server.Reply("GetConfig.Appliance", new[] { new T_Config { key1 = "MaxThreads" } });
            int applianceID = 0, retryMinutes = 0;
            string message = null;

            Assert.True(ServerProxy.Instance.applianceSelfRegistration(new T_ApplianceRegistration { CustomerID = 3 }, ref applianceID, ref retryMinutes, ref message));
            Assert.Equal(1, applianceID);
            Assert.Equal("Registered", message);
            // The "-1" suffix selects what the first applianceSelfRegistration call sent.
            Assert.Equal(3, server.Received<T_ApplianceRegistration>("applianceSelfRegistration-1").CustomerID);
            Assert.Equal("MaxThreads", ServerProxy.Instance.GetConfig(new[] { "Appliance" })[0].key1);
        }

        [Fact]
        public void ACallFailsOverToABackupServer()
        {
            server.Reply("CheckConfig", new[] { Pair("ScanTask", "5") });
            ServerConfig.Instance.ServerIP = "primary.invalid";
            ServerConfig.Instance.BackupServerIP = "backup.invalid, 127.0.0.1";

            Assert.Equal("5", ServerProxy.Instance.CheckConfig()[0].Value);
        }

        [Fact]
        public void ACallNoServerAnswersThrows()
        {
            ServerConfig.Instance.BackupServerIP = "backup.invalid";

            // When no server answers, the WebException reaches the caller instead of a result.
            Assert.Throws<WebException>(() => ServerProxy.Instance.CheckConfig());
        }

        [Fact]
        public void ANewSessionRaisesNewSessionIdReceived()
        {
            // Two calls are made but only one session event is expected, so only the first call
            // logs in.
            server.Reply("CheckConfig", new T_KeyValuePair[0]);
            CredentialsConfig.Instance.AgentUserName = "agent";
            List<ServerProxyType> sessions = new List<ServerProxyType>();
            NewSessionIdReceivedEventHandler handler = (sender, type) => { Assert.Same(ServerProxy.Instance, sender); sessions.Add(type); };
            StatusMachine.Instance.NewSessionIdReceived += handler;
            try
            {
                ServerProxy.Instance.CheckConfig();
                ServerProxy.Instance.CheckConfig();
            }
            finally
            {
                StatusMachine.Instance.NewSessionIdReceived -= handler;
            }

            Assert.Equal(ServerProxyType.HTTPS, Assert.Single(sessions));
            // The user name goes out as the first pair of the first applianceLogin call.
            Assert.Equal("agent", server.Received<T_KeyValuePair[]>("applianceLogin-1")[0].Value);
        }

        [Fact]
        public void DataSenderSubmitsQueuedResponsesAndRecordsDeletedTasks()
        {
            // The server answers with task 7, and afterwards isInvalidTask(7) becomes true, while
            // task 8 is not in the answer and stays valid.
            server.Reply("submitScanResults", new[] { 7 });
            DataSender sender = DataSender.getInstance();
            sender.EnqueueForSubmit(new DTOResponse(new T_Data[] { new T_DataWithState { TaskID = 7, State = 2 } }, 7), "7_Once");
            sender.EnqueueForSubmit(new DTOResponse(new[] { new T_RemoteExecutionTaskResult { RemoteExecutionTaskID = 8 } }, 8), 8);
            RemotingObject monitor = new RemotingObject();
            // Before Start, scan results and other responses are counted in separate queues, with
            // one entry each.
            Assert.Equal(1, monitor.GetScanTaskResponseCount());
            Assert.Equal(1, monitor.GetNonScanTaskResponseCount());

            sender.Start();
            try
            {
                Assert.Equal(2, ((T_DataWithState)server.Received<T_Data[]>("submitScanResults-1")[0]).State);
                Assert.Equal(8, server.Received<T_RemoteExecutionTaskResult[]>("submitRemoteExecutionResults-1")[0].RemoteExecutionTaskID);
                // The sender runs asynchronously, so the check waits until task 7 is recorded.
                Assert.True(Eventually(() => sender.isInvalidTask(7)));
                Assert.False(sender.isInvalidTask(8));
            }
            finally
            {
                sender.Stop();
            }
        }

        [Fact]
        public void NewConfigUpdatesTheScanTasksFromTheServersTaskList()
        {
            // Using the current ticks as the ScanTask value gives a value that differs from the
            // one stored before.
            server.Reply("CheckConfig", new[] { Pair("ScanTask", DateTime.Now.Ticks.ToString()) });
            server.Reply("ListModules", new[] { new T_MMS_Module { Filename = "TCPModule.dll", ServiceID = 100, ClassName = "dradaria.agent.module.tcp.GenericTcp", SchedulerType = Keys.SCHEDULER_INTERVAL_BASED } });
            server.Reply("getTaskList", new[] { new T_TaskConfig2 { TaskID = 1001, ServiceID = 100, TargetURI = "127.0.0.1",
                Parameter = new[] { Value(Keys.SCAN_INTERVAL, "5"), Value(Keys.PORT, "22") } } });
            StatusMachine.Instance.Status = AgentStatus.ConfigUpdated;
            TaskHandler handler = new TaskHandler(new NThreadPool(1, "ScanTaskThreadPool"));
            handler.ConfigUpdated += type => { };
            handler.Start();
            try
            {
                // The resulting request takes its DLL and class from ListModules and its
                // parameters from getTaskList.
                CheckConfigAdapter.Instance.CheckConfig(null);
                DTORequest request = null;

                Assert.True(Eventually(() => (request = TaskRequestTableAdapter.Instance.GetDTORequestDelegateTarget(1001)) != null));
                Assert.Equal("TCPModule.dll", request.DLLName);
                Assert.Equal("dradaria.agent.module.tcp.GenericTcp", request.ImplementationClassName);
                Assert.Equal("22", request.getTaskParameter()[Keys.PORT]);
            }
            finally
            {
                handler.Stop();
                StatusMachine.Instance.Status = AgentStatus.Stop;
            }
        }

        [Fact]
        public void ATaskListThatFailedIsFetchedAgainOnTheNextPoll()
        {
            // At first there is no getTaskList reply, so the fetch of the task list fails.
            server.Reply("ListModules", new[] { new T_MMS_Module { Filename = "TCPModule.dll", ServiceID = 100, ClassName = "dradaria.agent.module.tcp.GenericTcp", SchedulerType = Keys.SCHEDULER_INTERVAL_BASED } });
            server.Reply("isConfigRequired", new[] { Pair("scantask", "false") });
            StatusMachine.Instance.Status = AgentStatus.ConfigUpdated;
            TaskHandler handler = new TaskHandler(new NThreadPool(1, "ScanTaskThreadPool"));
            MethodInfo updateTasks = typeof(TaskHandler).GetMethod("ExecuteUpdateTasks", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                updateTasks.Invoke(handler, new object[] { new[] { CheckConfigAdapter.ConfigType.ScanTask } }); // getTaskList: 404
                server.Reply("getTaskList", new[] { new T_TaskConfig2 { TaskID = 1002, ServiceID = 100, TargetURI = "127.0.0.1", Parameter = new[] { Value(Keys.SCAN_INTERVAL, "5") } } });
                // Only the Appliance type is requested here, yet task 1002 arrives, because the
                // task list that failed is fetched again on the next poll.
                updateTasks.Invoke(handler, new object[] { new[] { CheckConfigAdapter.ConfigType.Appliance } });

                Assert.NotNull(TaskRequestTableAdapter.Instance.GetDTORequestDelegateTarget(1002));
            }
            finally
            {
                StatusMachine.Instance.Status = AgentStatus.Stop;
            }
        }
    }
}
