/*
 * Test helpers for the agent: a free loopback port finder, builders for key/value records, a
 * polling wait, and StandIn. StandIn starts a StandInServer on a new temp folder and free port,
 * points the shared ServerConfig singleton at it, and empties both DataSender queues. Tests give
 * it answers as XML files through Reply and read request bodies back through Received, which polls
 * the folder's "received" subfolder. Because ServerConfig is process-wide, the most recently built
 * StandIn decides where requests go.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using CentralServer;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// Resolves three directory levels above the test binaries' base directory.
        /// </summary>
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));

        public static int FreePort()
        {
            // Binding to port 0 makes the OS pick an unused loopback port; the listener is stopped
            // so the server can bind that port next.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static T_KeyValuePair Pair(string key, string value)
        {
            return new T_KeyValuePair { Key = key, Value = value };
        }

        public static T_ConfigValue Value(string key, string value)
        {
            return new T_ConfigValue { pKey = key, pValue = value };
        }

        public static bool Eventually(Func<bool> condition, int seconds = 20)
        {
            // Polls every 100 ms until the condition holds or the deadline passes, so the default
            // 20 seconds allows about 200 checks. The condition always runs at least once, even
            // with zero seconds.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>The stand-in central server on 127.0.0.1 (a free port, a fresh data folder); ServerConfig points at it.</summary>
    internal class StandIn : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = TestSupport.FreePort();
        private readonly StandInServer server;

        public StandIn()
        {
            Directory.CreateDirectory(Data);
            server = new StandInServer("http://127.0.0.1:" + Port + "/", Data);
            server.Start();
            // Both the backup server and the proxy are cleared so that requests reach only this
            // server.
            ServerConfig.Instance.Protocol = "http";
            ServerConfig.Instance.ServerIP = "127.0.0.1";
            ServerConfig.Instance.Port = Port;
            ServerConfig.Instance.BackupServerIP = null;
            ServerConfig.Instance.Proxy = null;
            DataSender.getInstance().getScanTaskQueue().Clear(); // results other tests' scans left behind
            DataSender.getInstance().getNonScanTaskQueue().Clear();
        }

        public void Dispose()
        {
            server.Stop();
            // The recursive delete also removes the "received" subfolder of stored request bodies.
            Directory.Delete(Data, true);
        }

        /// <summary>The stand-in answers the operation (with its selector, "GetConfig.Appliance") with the answer's document.</summary>
        public void Reply(string name, object answer)
        {
            // The file name is the operation name plus ".xml", so "GetConfig.Appliance" becomes
            // "GetConfig.Appliance.xml". File.Create overwrites any earlier reply for that name.
            using (FileStream file = File.Create(Path.Combine(Data, name + ".xml")))
            {
                new XmlSerializer(answer.GetType()).Serialize(file, answer);
            }
        }

        /// <summary>The request body the stand-in stored under the name, once it is there.</summary>
        public T Received<T>(string name)
        {
            T body = default(T);
            if (!TestSupport.Eventually(() =>
            {
                // A missing, half-written or unparsable file throws, which counts as not yet
                // received, so polling goes on until Eventually gives up.
                try
                {
                    using (FileStream file = File.OpenRead(Path.Combine(Data, "received", name + ".xml")))
                    {
                        body = (T)new XmlSerializer(typeof(T)).Deserialize(file);
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }))
            {
                throw new TimeoutException("The stand-in server received no " + name);
            }
            return body;
        }
    }
}
