/*
 * Holds a host, port and key that count as equal only when all three match. The hash leaves the
 * key out but still gives equal endpoints equal hashes: Host's hash, with null read as empty, XOR
 * Port.
 */
using System;

namespace dradaria.agent.framework.Communication.APC
{
    /// <summary>
    /// A probe repository server the agent reaches (from the ProbeList configuration).
    /// </summary>
    [Serializable]
    public class ProbeRepositoryEndpoint
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string AuthenticationKey { get; set; }

        public override bool Equals(object obj)
        {
            ProbeRepositoryEndpoint other = obj as ProbeRepositoryEndpoint;
            return other != null && Host == other.Host && Port == other.Port && AuthenticationKey == other.AuthenticationKey;
        }

        public override int GetHashCode()
        {
            return (Host ?? "").GetHashCode() ^ Port;
        }
    }
}
