using dradaria.agent.framework.rpc;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Holds the agent's status and tells the handlers when the server link has a new session.
    /// </summary>
    public class StatusMachine
    {
        private static readonly StatusMachine instance = new StatusMachine();

        public static StatusMachine Instance
        {
            get { return instance; }
        }

        public AgentStatus Status { get; set; } = AgentStatus.Stop;

        public event NewSessionIdReceivedEventHandler NewSessionIdReceived;

        /// <summary>Raised by the server proxy when it has obtained a new session id.</summary>
        public void OnNewSessionIdReceived(object sender, ServerProxyType proxyType)
        {
            NewSessionIdReceivedEventHandler handler = NewSessionIdReceived;
            if (handler != null) handler(sender, proxyType);
        }
    }
}
