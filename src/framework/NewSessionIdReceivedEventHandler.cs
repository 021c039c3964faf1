/*
 * Handler type for a new session id, giving the sender and the ServerProxyType it concerns.
 */
using dradaria.agent.framework.rpc;

namespace dradaria.agent.framework
{
    public delegate void NewSessionIdReceivedEventHandler(object sender, ServerProxyType proxyType);
}
