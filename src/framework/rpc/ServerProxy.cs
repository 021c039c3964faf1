/*
 * Sends each server operation as an XML-serialized POST, first to the primary server and then to
 * each distinct backup in turn, and returns the body of the first 200 answer deserialized to the
 * requested type. One session id and the server that issued it are shared under sessionLock. A
 * login happens when the chosen server has no session, and a 401 answer triggers one relogin and
 * resend. A new session id is announced through StatusMachine. Most public methods wrap Get, which
 * posts an empty body with query arguments, and Out, which reads named values from key/value
 * answers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using dradaria.agent.framework.serverproxy;
using log4net;

namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// The agent's link to the central server: each call POSTs to /dms/{operation} of the server, then
    /// of each backup server, in a session logged in with the server that answers.
    /// </summary>
    public class ServerProxy
    {
        private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(ServerProxy)));
        private static readonly ServerProxy instance = new ServerProxy();

        /// <summary>
        /// Guards sessionID and sessionServer together, so a session is only sent to the server
        /// that issued it.
        /// </summary>
        private readonly object sessionLock = new object();
        private string sessionID;
        private string sessionServer;

        public static ServerProxy Instance
        {
            get { return instance; }
        }

        public bool applianceSelfRegistration(T_ApplianceRegistration registration, ref int applianceID, ref int retryMinutes, ref string message)
        {
            T_KeyValuePair[] answer = Call<T_KeyValuePair[]>("applianceSelfRegistration", registration);
            applianceID = Out<int>(answer, "applianceID");
            retryMinutes = Out<int>(answer, "retryMinutes");
            message = Out<string>(answer, "message");
            // Success is judged by a positive applianceID alone; a missing key leaves it 0 and
            // gives false.
            return applianceID > 0;
        }

        public T_KeyValuePair[] CheckConfig()
        {
            return Get<T_KeyValuePair[]>("CheckConfig");
        }

        public T_Config[] GetConfig(string[] configTypes)
        {
            List<T_Config> configs = new List<T_Config>();
            foreach (string configType in configTypes)
            {
                // Makes one request per config type, with the type escaped into the path. An empty
                // answer adds nothing, and any failure aborts the whole list.
                T_Config[] part = Get<T_Config[]>("GetConfig/" + Uri.EscapeDataString(configType));
                if (part != null) configs.AddRange(part);
            }
            return configs.ToArray();
        }

        public bool isConfigRequired(out bool appliance, out bool scanmodule, out bool scantask, out bool reload, out bool job, out bool actionmodule, out bool actiontask, out bool discoverymodule, out bool discoveryjob, out bool remoteexecutiontask, out bool statePriority)
        {
            // A failed call does not throw here: the answer stays null and every flag reads false,
            // so only the return value tells a failed call from a server that needs nothing.
            T_KeyValuePair[] answer = null;
            bool answered = true;
            try
            {
                answer = Get<T_KeyValuePair[]>("isConfigRequired");
            }
            catch (Exception)
            {
                answered = false; // logged by Invoke; the caller reads false as "the call failed"
            }
            appliance = Out<bool>(answer, "appliance");
            scanmodule = Out<bool>(answer, "scanmodule");
            scantask = Out<bool>(answer, "scantask");
            reload = Out<bool>(answer, "reload");
            job = Out<bool>(answer, "job");
            actionmodule = Out<bool>(answer, "actionmodule");
            actiontask = Out<bool>(answer, "actiontask");
            discoverymodule = Out<bool>(answer, "discoverymodule");
            discoveryjob = Out<bool>(answer, "discoveryjob");
            remoteexecutiontask = Out<bool>(answer, "remoteexecutiontask");
            statePriority = Out<bool>(answer, "statePriority");
            return answered;
        }

        public T_MMS_Module[] ListModules()
        {
            return Get<T_MMS_Module[]>("ListModules");
        }

        public void getApplianceConfig(out T_Appliance appliance, out T_ConfigValue[] configValues)
        {
            // appliance and configValues arrive as XML documents nested as text inside the pairs;
            // a missing key gives null.
            T_KeyValuePair[] answer = Get<T_KeyValuePair[]>("getApplianceConfig");
            appliance = Out<T_Appliance>(answer, "appliance");
            configValues = Out<T_ConfigValue[]>(answer, "configValues");
        }

        public T_TaskConfig2[] getTaskList(bool changedOnly)
        {
            // Scalar arguments go into the query string as name, value pairs formatted with the
            // invariant culture, so true is sent as "True".
            return Get<T_TaskConfig2[]>("getTaskList", "changedOnly", changedOnly);
        }

        /// <summary>The asset discovery jobs of the given appliance (query argument jobApplianceID).</summary>
        public T_MMS_AssetJobTask[] getAssetDiscoJobTaskList(bool changedOnly, int applianceID)
        {
            return Get<T_MMS_AssetJobTask[]>("getAssetDiscoJobTaskList", "changedOnly", changedOnly, "jobApplianceID", applianceID);
        }

        public T_InterfaceJob[] getInterfaceTaskList()
        {
            return Get<T_InterfaceJob[]>("getInterfaceTaskList");
        }

        public T_Action[] getRemediationTaskList()
        {
            return Get<T_Action[]>("getRemediationTaskList");
        }

        public T_DiscoveryJobConfig[] getVeritasDiscoJobTaskList(bool changedOnly)
        {
            return Get<T_DiscoveryJobConfig[]>("getVeritasDiscoJobTaskList", "changedOnly", changedOnly);
        }

        public void getTaskStateStatusPriority(out T_TasksStateStatusPriority[] result)
        {
            result = Get<T_TasksStateStatusPriority[]>("getTaskStateStatusPriority");
        }

        public void SendApplianceRestartedMessage()
        {
            // Calls Invoke with the full path, so the answer body is ignored and not parsed.
            Invoke("dms/SendApplianceRestartedMessage", null);
        }

        public T_RemoteExecutionTask[] getRemoteExecutionTaskList(bool isStartUp, bool isXmpp)
        {
            return Get<T_RemoteExecutionTask[]>("getRemoteExecutionTaskList", "isStartUp", isStartUp, "isXmpp", isXmpp);
        }

        public T_ManagementTask[] GetManagementTasks(bool isStartUp)
        {
            return Get<T_ManagementTask[]>("GetManagementTasks", "isStartUp", isStartUp);
        }

        /// <summary>
        /// Calls /dms/{operation} with the document of body and the scalar arguments (name, value, ...);
        /// the answer's document. Throws when no server answered 200.
        /// </summary>
        internal T Call<T>(string operation, object body, params object[] args)
        {
            // An empty answer body gives default(T) rather than an error.
            return FromXml<T>(Invoke("dms/" + operation, body, args));
        }

        /// <summary>POSTs to the path of the server, then of each backup server; the body of the first 200 answer. Throws the last failure when none answered.</summary>
        internal string Invoke(string path, object body, params object[] args)
        {
            // The body is serialized once and reused for every server tried; a null body posts
            // zero bytes.
            byte[] content = body == null ? new byte[0] : ToXml(body);
            // The primary comes first. Backups come from a comma-separated list, trimmed, with
            // blanks and duplicates dropped: for example, "b, ,a" with primary a tries a, then b.
            List<string> servers = new List<string> { ServerConfig.Instance.ServerIP };
            foreach (string backup in (ServerConfig.Instance.BackupServerIP ?? "").Split(','))
            {
                if (backup.Trim().Length > 0 && !servers.Contains(backup.Trim())) servers.Add(backup.Trim());
            }
            Exception failure = null;
            foreach (string server in servers)
            {
                try
                {
                    return Post(ServerUrl(server), path, content, args);
                }
                catch (Exception e)
                {
                    failure = e;
                    if (Logger.IsErrorEnabled) Logger.ErrorFormat("{0} failed on server {1}: {2}", path, server, e.Message);
                }
            }
            // The list always holds at least the primary, so failure is set whenever this line is
            // reached.
            throw failure;
        }

        internal static string ServerUrl(string server)
        {
            return ServerConfig.Instance.Protocol + "://" + server + ":" + ServerConfig.Instance.Port;
        }

        /// <summary>A request through the configured proxy (none when ServerConfig.Proxy is empty).</summary>
        internal static HttpWebRequest NewRequest(string url, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // Cleared first so that, without a configured proxy, the request skips the system
            // default proxy.
            request.Proxy = null;
            if (!string.IsNullOrEmpty(ServerConfig.Instance.Proxy))
            {
                WebProxy proxy = new WebProxy(ServerConfig.Instance.Proxy);
                if (!string.IsNullOrEmpty(CredentialsConfig.Instance.ProxyUserName))
                {
                    proxy.Credentials = new NetworkCredential(CredentialsConfig.Instance.ProxyUserName, CredentialsConfig.Instance.ProxyPassword);
                }
                request.Proxy = proxy;
            }
            return request;
        }

        private T Get<T>(string operation, params object[] args)
        {
            return Call<T>(operation, null, args);
        }

        /// <summary>Posts in the session of this server, logging in first when there is none and again on a 401 answer.</summary>
        private string Post(string server, string path, byte[] content, object[] args)
        {
            // An appliance not registered yet has no id to log in with.
            if (path == "dms/applianceSelfRegistration") return Send(server, path, null, content, args);
            string session;
            lock (sessionLock)
            {
                // A session issued by another server is not reused, so moving to a backup forces a
                // login there.
                session = sessionServer == server ? sessionID : null;
            }
            if (session == null) session = Login(server, null);
            try
            {
                return Send(server, path, session, content, args);
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Passing the rejected id as stale lets Login skip a second login if another
                // thread has already replaced it. A second 401 is not retried here; it reaches
                // Invoke, which moves on to the next server.
                return Send(server, path, Login(server, session), content, args);
            }
        }

        /// <summary>Logs in with the server unless another call has already replaced the stale session; the current session id.</summary>
        private string Login(string server, string stale)
        {
            bool isNew = false;
            string session;
            lock (sessionLock)
            {
                // Logs in when the session belongs to another server, or when the stored id is
                // still the one the caller found stale. For example, if two threads both get a 401
                // with id X, the first logs in and stores Y; the second then sees Y, not X, and
                // returns Y.
                if (sessionServer != server || sessionID == stale)
                {
                    T_KeyValuePair[] credentials = new T_KeyValuePair[]
                    {
                        new T_KeyValuePair { Key = "userName", Value = CredentialsConfig.Instance.AgentUserName },
                        new T_KeyValuePair { Key = "password", Value = CredentialsConfig.Instance.AgentPassword }
                    };
                    // The login runs while sessionLock is held, so other threads needing a session
                    // wait for it instead of logging in at the same time.
                    string id = FromXml<string>(Send(server, "dms/applianceLogin", null, ToXml(credentials), new object[0]));
                    // isNew stays false when the server hands back the same id, so handlers hear
                    // only of a real change.
                    isNew = id != sessionID;
                    sessionID = id;
                    sessionServer = server;
                }
                session = sessionID;
            }
            // The event is raised after the lock is released, so handlers run without holding
            // sessionLock.
            if (isNew)
            {
                if (Logger.IsInfoEnabled) Logger.Info("New session with server " + server);
                StatusMachine.Instance.OnNewSessionIdReceived(this, ServerProxyType.HTTPS);
            }
            return session;
        }

        private static string Send(string server, string path, string session, byte[] content, object[] args)
        {
            // applianceID and the session lead the query; with no session, sessionID is sent
            // empty.
            StringBuilder url = new StringBuilder(server).Append('/').Append(path)
                .Append("?applianceID=").Append(ApplianceConfig.Instance.ApplianceID)
                .Append("&sessionID=").Append(Uri.EscapeDataString(session ?? ""));
            // Arguments are read as name, value pairs, and an odd trailing name is ignored. Names
            // are appended as given; values are escaped invariant-culture text.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                url.Append('&').Append(args[i]).Append('=').Append(Uri.EscapeDataString(Convert.ToString(args[i + 1], CultureInfo.InvariantCulture)));
            }
            HttpWebRequest request = NewRequest(url.ToString(), "POST");
            request.ContentType = "text/xml; charset=utf-8";
            request.ContentLength = content.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(content, 0, content.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                // GetResponse throws a WebException for error statuses, which Post relies on to
                // spot a 401; this check also turns away other answers such as 204.
                if (response.StatusCode != HttpStatusCode.OK) throw new WebException("Answered " + (int)response.StatusCode);
                return reader.ReadToEnd();
            }
        }

        /// <summary>The value of the answer's pair named key: scalars as text, other types as XML documents.</summary>
        private static T Out<T>(T_KeyValuePair[] answer, string key)
        {
            if (answer != null)
            {
                foreach (T_KeyValuePair pair in answer)
                {
                    // Only the first pair with this key and a non-null value counts.
                    if (pair.Key != key || pair.Value == null) continue;
                    // Primitives and strings are converted from text with the invariant culture,
                    // for example "42" to 42 or "true" to true. Any other type, such as
                    // T_Appliance, is parsed as a nested XML document.
                    return typeof(T).IsPrimitive || typeof(T) == typeof(string)
                        ? (T)Convert.ChangeType(pair.Value, typeof(T), CultureInfo.InvariantCulture)
                        : FromXml<T>(pair.Value);
                }
            }
            // A null answer or a missing key gives default: 0, false or null.
            return default(T);
        }

        private static T FromXml<T>(string xml)
        {
            // An empty or whitespace-only answer gives default(T) instead of a parse error.
            if (xml.Trim().Length == 0) return default(T);
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        private static byte[] ToXml(object value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Serializes by the runtime type, so a derived contract type is written with its
                // own fields.
                new XmlSerializer(value.GetType()).Serialize(stream, value);
                return stream.ToArray();
            }
        }
    }
}
