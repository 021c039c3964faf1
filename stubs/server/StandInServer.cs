// Stand-in: the central server, answering the agent's calls from a data folder (DATADIR):
// /dms/{operation}[/{selector}] with DATADIR/{operation}[.{selector}].xml, storing each request body in
// DATADIR/received; GET /{path} from DATADIR/files; /http-bind with the oldest file of DATADIR/xmpp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace CentralServer
{
    public class StandInServer
    {
        private const int BindWaitMilliseconds = 10000;
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataDir;
        private readonly HashSet<int> applianceIDs = new HashSet<int>();

        public StandInServer(string prefix, string dataDir)
        {
            listener.Prefixes.Add(prefix);
            this.dataDir = Path.GetFullPath(dataDir);
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: StandInServer.exe PREFIX DATADIR (e.g. http://127.0.0.1:8080/ data)");
                return;
            }
            new StandInServer(args[0], args[1]).Start();
            Console.WriteLine("Serving {0} from {1}; Ctrl-C stops", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(OnContext, null);
        }

        public void Stop()
        {
            listener.Close();
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return; // stopped
            }
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/');
            int status = 500;
            try
            {
                byte[] answer;
                if (path.StartsWith("dms/")) answer = Dms(path.Substring(4), request);
                else if (path == "http-bind") answer = Bind();
                else
                {
                    string file = Path.Combine(dataDir, "files", path);
                    answer = File.Exists(file) ? File.ReadAllBytes(file) : null;
                }
                status = answer == null ? 404 : 200;
                response.StatusCode = status;
                if (answer != null) response.OutputStream.Write(answer, 0, answer.Length);
                response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                response.Abort();
            }
            Console.WriteLine("{0} /{1} {2}", request.HttpMethod, path, status);
        }

        private byte[] Dms(string call, HttpListenerRequest request)
        {
            int slash = call.IndexOf('/');
            string operation = slash < 0 ? call : call.Substring(0, slash);
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            if (body.Length > 0) Store(operation, body);
            if (operation == "applianceLogin")
            {
                return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><string>" + Guid.NewGuid().ToString("N") + "</string>");
            }
            string file = Path.Combine(dataDir, (slash < 0 ? call : operation + "." + call.Substring(slash + 1)) + ".xml");
            if (!File.Exists(file)) return body.Length > 0 ? new byte[0] : null;
            string reply = File.ReadAllText(file);
            if (operation == "applianceSelfRegistration") reply = reply.Replace("$applianceID", Register(body).ToString());
            return Encoding.UTF8.GetBytes(reply);
        }

        /// <summary>The request's appliance id when above 0, else the lowest one not given out yet.</summary>
        private int Register(string body)
        {
            XmlDocument registration = new XmlDocument();
            registration.LoadXml(body);
            XmlNode node = registration.DocumentElement.SelectSingleNode("ApplianceID");
            int id = node == null ? 0 : int.Parse(node.InnerText);
            lock (applianceIDs)
            {
                if (id <= 0)
                {
                    id = 1;
                    while (applianceIDs.Contains(id)) id++;
                }
                applianceIDs.Add(id);
            }
            return id;
        }

        private void Store(string operation, string body)
        {
            string dir = Path.Combine(dataDir, "received");
            lock (applianceIDs)
            {
                Directory.CreateDirectory(dir);
                int n = 1;
                while (File.Exists(Path.Combine(dir, operation + "-" + n + ".xml"))) n++;
                File.WriteAllText(Path.Combine(dir, operation + "-" + n + ".xml"), body);
            }
        }

        /// <summary>The oldest message of DATADIR/xmpp (removed), or an empty answer after a wait.</summary>
        private byte[] Bind()
        {
            DirectoryInfo dir = new DirectoryInfo(Path.Combine(dataDir, "xmpp"));
            for (int waited = 0; waited < BindWaitMilliseconds && listener.IsListening; waited += 250)
            {
                lock (applianceIDs)
                {
                    FileInfo oldest = dir.Exists ? dir.GetFiles().OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name).FirstOrDefault() : null;
                    if (oldest != null)
                    {
                        byte[] message = File.ReadAllBytes(oldest.FullName);
                        oldest.Delete();
                        return message;
                    }
                }
                Thread.Sleep(250);
            }
            return new byte[0];
        }
    }
}
