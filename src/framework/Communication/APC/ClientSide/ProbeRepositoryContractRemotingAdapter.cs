/*
 * Tells which probe repository servers the agent uses and whether each accepts a TCP connection.
 * Endpoints prefers a list applied at run time over the one saved in ApplianceConfig.
 * GetServerMessage walks that list, tries each host and port in turn and writes one line per
 * server.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace dradaria.agent.framework.Communication.APC.ClientSide
{
    /// <summary>
    /// The agent's link to the probe repository servers of the probe list.
    /// </summary>
    public class ProbeRepositoryContractRemotingAdapter
    {
        private static readonly ProbeRepositoryContractRemotingAdapter instance = new ProbeRepositoryContractRemotingAdapter();
        private ProbeRepositoryEndpoint[] endpoints;

        public static ProbeRepositoryContractRemotingAdapter Instance
        {
            get { return instance; }
        }

        /// <summary>The probe repository servers; the saved probe list until one is applied.</summary>
        public ProbeRepositoryEndpoint[] Endpoints
        {
            get
            {
                ProbeRepositoryEndpointList saved = ApplianceConfig.Instance.ProbeRepositoryEndpoints;
                // Setting null falls back to the saved list; the saved list is copied into a new
                // array, and no saved list gives an empty array.
                return endpoints ?? (saved == null ? new ProbeRepositoryEndpoint[0] : saved.ToArray());
            }
            set { endpoints = value; }
        }

        /// <summary>Tells, for each probe repository server, whether it answers.</summary>
        public string GetServerMessage()
        {
            ProbeRepositoryEndpoint[] servers = Endpoints;
            if (servers.Length == 0) return "No probe repository server is configured.";
            StringBuilder message = new StringBuilder();
            foreach (ProbeRepositoryEndpoint server in servers)
            {
                message.AppendFormat("{0}:{1} ", server.Host, server.Port);
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        // This waits up to 5 s per server, so three silent servers take about 15
                        // s; a refused connection makes Wait throw an AggregateException, which
                        // the catch below handles.
                        message.AppendLine(client.ConnectAsync(server.Host, server.Port).Wait(5000) ? "answers" : "does not answer");
                    }
                }
                catch (Exception e)
                {
                    // GetBaseException unwraps the AggregateException to the underlying error's
                    // own message.
                    message.AppendLine("is unreachable: " + e.GetBaseException().Message);
                }
            }
            return message.ToString();
        }
    }
}
