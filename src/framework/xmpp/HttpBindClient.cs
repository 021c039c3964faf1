using System.IO;
using System.Xml;
using System.Xml.Serialization;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.xmpp
{
    /// <summary>
    /// Long-polls the server's http-bind endpoint and raises XmppUpdate with each message; a message
    /// that is a T_KeyValuePair[] document (check config data) also raises XMPPCheckConfigMessageReceived.
    /// </summary>
    public class HttpBindClient : LinkThread
    {
        public delegate void XMPPCheckConfigMessageReceivedEventHandler(T_KeyValuePair[] checkConfigData);
        public delegate void XmppUpdateHandler(string xmppMsg);

        private static readonly HttpBindClient instance = new HttpBindClient();
        private readonly XmlSerializer checkConfigSerializer = new XmlSerializer(typeof(T_KeyValuePair[]));

        private HttpBindClient() : base("HttpBindClient")
        {
        }

        public static HttpBindClient Instance
        {
            get { return instance; }
        }

        public event XMPPCheckConfigMessageReceivedEventHandler XMPPCheckConfigMessageReceived;
        public event XmppUpdateHandler XmppUpdate;

        protected override void Step()
        {
            string message = ServerProxy.Instance.Invoke("http-bind", null);
            if (message.Trim().Length == 0) return;
            if (Logger.IsInfoEnabled) Logger.Info("http-bind message: " + message);
            XmppUpdateHandler update = XmppUpdate;
            if (update != null) update(message);
            using (XmlReader reader = XmlReader.Create(new StringReader(message)))
            {
                XMPPCheckConfigMessageReceivedEventHandler checkConfig = XMPPCheckConfigMessageReceived;
                if (checkConfig != null && checkConfigSerializer.CanDeserialize(reader))
                {
                    checkConfig((T_KeyValuePair[])checkConfigSerializer.Deserialize(reader));
                }
            }
        }
    }
}
