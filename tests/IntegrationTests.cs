using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using dradaria.agent.common;
using dradaria.agent.controller;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using EndpointSecurity;
using Xunit;
using static dradaria.agent.tests.TestSupport;

namespace dradaria.agent.tests
{
    public class IntegrationTests
    {
        private static readonly Lazy<TaskHandler> Handler = new Lazy<TaskHandler>(() =>
        {
            TaskHandler handler = new TaskHandler(new NThreadPool(1, "ScanTaskThreadPool"));
            handler.Start();
            return handler;
        });
        private static readonly MethodInfo AdditionalScanNow = typeof(TaskHandler).GetMethod("AdditionalScanNow", BindingFlags.NonPublic | BindingFlags.Instance);

        private static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Starts a server process and waits until it accepts connections on 127.0.0.1:port.</summary>
        private static Process StartServer(string fileName, string arguments, int port)
        {
            Process server = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return server;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            server.Kill();
            throw new TimeoutException(fileName + " did not start listening on port " + port);
        }

        private static T_Config Setting(string key, string value)
        {
            return new T_Config { key1 = key, values = new string[] { value } };
        }

        /// <summary>The stand-in server serves configData as the config type; TaskHandler gets and handles it, keeping it as keptFile.</summary>
        private static void GetConfig(CheckConfigAdapter.ConfigType configType, string keptFile, params T_Config[] configData)
        {
            File.Delete(ConfigFile.PathOf(keptFile));
            using (StandIn server = new StandIn())
            {
                server.Reply("GetConfig." + configType, configData);
                ManualResetEvent handled = new ManualResetEvent(false);
                TaskHandler.ConfigUpdatedEventHandler onUpdated = type => { if (type == configType) handled.Set(); };
                Handler.Value.ConfigUpdated += onUpdated;
                try
                {
                    CheckConfigAdapter.Instance.ForceGetConfig(configType);
                    Assert.True(handled.WaitOne(30000), configType + " was not handled");
                }
                finally
                {
                    Handler.Value.ConfigUpdated -= onUpdated;
                }
            }
        }

        private static bool ScansNow(DTORequest task)
        {
            return (bool)AdditionalScanNow.Invoke(Handler.Value, new object[] { task });
        }

        [Fact]
        public void WuaConfigMakesThePatchStatusTaskScanOnce()
        {
            DTORequest patchStatus = new DTORequest { ServiceID = 219 };
            ScansNow(patchStatus);

            GetConfig(CheckConfigAdapter.ConfigType.WUA, "WUA.xml", Setting("AUOptions", "4"));

            Assert.Equal("4", Utility.ReadConfigData("WUA.xml")[0].values[0]);
            Assert.True(ScansNow(patchStatus));
            Assert.False(ScansNow(patchStatus));
        }

        [Fact]
        public void ApplianceConfigKeepsTheServersProbeList()
        {
            Func<string, T_Config> probe = host => new T_Config { valuetype = "probe",
                complexValues = new T_Config[] { Setting("uri", host), Setting("token", "shhh") } };

            GetConfig(CheckConfigAdapter.ConfigType.Appliance, "ApplianceConfig.xml", new T_Config { key1 = "Appliance",
                complexValues = new T_Config[] { new T_Config { key1 = "ProbeList", valuetype = "probelist", complexValues = new[] { probe("probe-a"), probe("probe-b") } } } });

            Assert.Equal(new[] { "probe-a", "probe-b" }, ApplianceConfig.Instance.ProbeRepositoryEndpoints.Select(p => p.Host));
            Assert.Equal("shhh", ApplianceConfig.Instance.ProbeRepositoryEndpoints[0].AuthenticationKey);
        }

        [Fact]
        public void RemoteControlConfigIsKeptAndItsSettingsCanBeSet()
        {
            GetConfig(CheckConfigAdapter.ConfigType.RemoteSupportManager, "RemoteSupportManager.xml", Setting("Enabled", "true"));
            GetConfig(CheckConfigAdapter.ConfigType.VNC, "VNC.xml", Setting("Port", "5900"));
            RemotingObject monitor = new RemotingObject();

            Assert.Equal("Done", monitor.SetRCConfigValue("Port", "5901"));
            Assert.StartsWith("Exception caught", monitor.SetRCConfigValue("NoSuchSetting", "1"));
            Assert.Equal("true", Utility.ReadConfigData("RemoteSupportManager.xml")[0].values[0]);
            Assert.Equal("5901", Utility.ReadConfigData("VNC.xml")[0].values[0]);
        }

        [Fact]
        public void EndpointSecurityConfigIsKeptAndReapplied()
        {
            GetConfig(CheckConfigAdapter.ConfigType.EndpointSecurity, "EndpointSecurity.xml",
                new T_Config { itemtype = "profile", complexValues = new T_Config[] { Setting("ScanArchives", "true") } });
            RemotingObject monitor = new RemotingObject();
            Func<string> scanArchives = () => AV1Config.Instance.Settings.Find(s => s.pKey == "ScanArchives").pValue;
            Assert.Equal("true", scanArchives());

            DTORequest status = new DTORequest { ServiceID = 402 };
            status.scanCompleted();
            Assert.False(ScansNow(status));
            Assert.Equal("Done", monitor.SetEndpointSecurityConfigValue("ScanArchives", "false"));
            Assert.Equal("false", scanArchives());
            Thread.Sleep(20);

            Assert.Equal("Done", monitor.ReApplyAV1ConfigFiles());
            Assert.Equal("true", scanArchives());
            Assert.True(ScansNow(status));
        }

        [Fact]
        public void LocalIPAnswersWithAnAddressOfThisMachine()
        {
            int size = 0;
            Assert.Equal(122u, LocalIP.GetIpForwardTable(IntPtr.Zero, ref size, false));

            string address;
            Assert.True(LocalIP.GetLocalIP(out address));

            IPAddress ip = IPAddress.Parse(address);
            Assert.False(IPAddress.IsLoopback(ip));
            Assert.Contains(ip, NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address));
        }

        [Fact]
        public void UploadLogsSendsTheLogFilesToTheFtpServer()
        {
            string served = TempFolder();
            int port = FreePort();
            string logFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "log"));
            string log = Path.Combine(logFolder, "upload-" + Guid.NewGuid().ToString("N") + ".log");
            Directory.CreateDirectory(logFolder);
            File.WriteAllText(log, "a line of the log");
            Process ftp = StartServer("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + port + " -w -u agent -P 's3cret:x' -d " + served, port);
            try
            {
                ApplianceConfig.Instance.LogUploadUri = "ftp://agent:s3cret%3Ax@127.0.0.1:" + port + "/";
                typeof(AgentLauncher).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { new string[] { "/UploadLogs" } });

                Assert.Equal("a line of the log", File.ReadAllText(Path.Combine(served, Path.GetFileName(log))));
            }
            finally
            {
                ApplianceConfig.Instance.LogUploadUri = null;
                ftp.Kill();
                File.Delete(log);
                Directory.Delete(served, true);
            }
        }
    }
}
