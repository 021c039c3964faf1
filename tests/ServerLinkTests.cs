using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using CentralServer;
using dradaria.agent.controller;
using dradaria.agent.framework;
using dradaria.agent.framework.AppProtection;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using Xunit;

namespace dradaria.agent.tests
{
    /// <summary>The server link against the stand-in central server on 127.0.0.1 (a free port, a fresh data folder).</summary>
    public class ServerLinkTests : IDisposable
    {
        private readonly string data = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        private readonly StandInServer server;

        public ServerLinkTests()
        {
            Directory.CreateDirectory(data);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new StandInServer("http://127.0.0.1:" + port + "/", data);
            server.Start();
            ServerConfig.Instance.Protocol = "http";
            ServerConfig.Instance.ServerIP = "127.0.0.1";
            ServerConfig.Instance.Port = port;
            ServerConfig.Instance.BackupServerIP = null;
            ServerConfig.Instance.Proxy = null;
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(data, true);
        }

        [Fact]
        public void CallsGiveTheServersAnswer()
        {
            Reply("applianceSelfRegistration", new[] { Pair("applianceID", "$applianceID"), Pair("message", "Registered") });
            Reply("GetConfig.Appliance", new[] { new T_Config { key1 = "MaxThreads" } });
            int applianceID = 0, retryMinutes = 0;
            string message = null;

            Assert.True(ServerProxy.Instance.applianceSelfRegistration(new T_ApplianceRegistration { CustomerID = 3 }, ref applianceID, ref retryMinutes, ref message));
            Assert.Equal(1, applianceID);
            Assert.Equal("Registered", message);
            Assert.Equal(3, Received<T_ApplianceRegistration>("applianceSelfRegistration-1").CustomerID);
            Assert.Equal("MaxThreads", ServerProxy.Instance.GetConfig(new[] { "Appliance" })[0].key1);
        }

        [Fact]
        public void ACallFailsOverToABackupServer()
        {
            Reply("CheckConfig", new[] { Pair("ScanTask", "5") });
            ServerConfig.Instance.ServerIP = "primary.invalid";
            ServerConfig.Instance.BackupServerIP = "backup.invalid, 127.0.0.1";

            Assert.Equal("5", ServerProxy.Instance.CheckConfig()[0].Value);
        }

        [Fact]
        public void ACallNoServerAnswersGivesNull()
        {
            ServerConfig.Instance.BackupServerIP = "backup.invalid";

            Assert.Null(ServerProxy.Instance.CheckConfig());
            Assert.Null(ServerProxy.Instance.GetConfig(new[] { "Appliance" }));
        }

        [Fact]
        public void ANewSessionRaisesNewSessionIdReceived()
        {
            Reply("CheckConfig", new T_KeyValuePair[0]);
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
            Assert.Equal("agent", Received<T_KeyValuePair[]>("applianceLogin-1")[0].Value);
        }

        [Fact]
        public void DataSenderSubmitsQueuedResponsesAndRecordsDeletedTasks()
        {
            Reply("submitScanResults", new[] { 7 });
            DataSender sender = DataSender.getInstance();
            sender.getScanTaskQueue().Clear(); // results other tests' scans left behind
            sender.getNonScanTaskQueue().Clear();
            sender.EnqueueForSubmit(new DTOResponse(new T_Data[] { new T_DataWithState { TaskID = 7, State = 2 } }, 7), "7_Once");
            sender.EnqueueForSubmit(new DTOResponse(new[] { new T_RemoteExecutionTaskResult { RemoteExecutionTaskID = 8 } }, 8), 8);
            RemotingObject monitor = new RemotingObject();
            Assert.Equal(1, monitor.GetScanTaskResponseCount());
            Assert.Equal(1, monitor.GetNonScanTaskResponseCount());

            sender.Start();
            try
            {
                Assert.Equal(2, ((T_DataWithState)Received<T_Data[]>("submitScanResults-1")[0]).State);
                Assert.Equal(8, Received<T_RemoteExecutionTaskResult[]>("submitRemoteExecutionResults-1")[0].RemoteExecutionTaskID);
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
            Reply("CheckConfig", new[] { Pair("ScanTask", DateTime.Now.Ticks.ToString()) });
            Reply("ListModules", new[] { new T_MMS_Module { Filename = "TCPModule.dll", ServiceID = 100, ClassName = "dradaria.agent.module.tcp.GenericTcp", SchedulerType = Keys.SCHEDULER_INTERVAL_BASED } });
            Reply("getTaskList", new[] { new T_TaskConfig2 { TaskID = 1001, ServiceID = 100, TargetURI = "127.0.0.1",
                Parameter = new[] { new T_ConfigValue { pKey = Keys.SCAN_INTERVAL, pValue = "5" }, new T_ConfigValue { pKey = Keys.PORT, pValue = "22" } } } });
            StatusMachine.Instance.Status = AgentStatus.ConfigUpdated;
            TaskHandler handler = new TaskHandler(new NThreadPool(1, "ScanTaskThreadPool"));
            handler.ConfigUpdated += type => { };
            handler.Start();
            try
            {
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

        private static T_KeyValuePair Pair(string key, string value)
        {
            return new T_KeyValuePair { Key = key, Value = value };
        }

        private void Reply(string name, object answer)
        {
            using (FileStream file = File.Create(Path.Combine(data, name + ".xml")))
            {
                new XmlSerializer(answer.GetType()).Serialize(file, answer);
            }
        }

        /// <summary>The request body the stand-in stored under the name, once it is there.</summary>
        private T Received<T>(string name)
        {
            T body = default(T);
            Assert.True(Eventually(() =>
            {
                try
                {
                    using (FileStream file = File.OpenRead(Path.Combine(data, "received", name + ".xml")))
                    {
                        body = (T)new XmlSerializer(typeof(T)).Deserialize(file);
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }));
            return body;
        }

        private static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 100; i++)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
