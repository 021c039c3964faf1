using System;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.xmpp
{
    /// <summary>
    /// Long-polls the server's http-bind endpoint and raises an event with each message.
    /// </summary>
    public class HttpBindClient
    {
        public delegate void XMPPCheckConfigMessageReceivedEventHandler(T_KeyValuePair[] checkConfigData);
        public delegate void XmppUpdateHandler(string xmppMsg);

        private static readonly HttpBindClient instance = new HttpBindClient();

        public static HttpBindClient Instance
        {
            get { return instance; }
        }

        public event XMPPCheckConfigMessageReceivedEventHandler XMPPCheckConfigMessageReceived;
        public event XmppUpdateHandler XmppUpdate;

        public void Start()
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public void Stop()
        {
            throw new NotImplementedException("Server link (issue 3)");
        }
    }
}
