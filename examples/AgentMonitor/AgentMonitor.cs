// Example: an Agent Monitor client. Asks the running agent over .NET Remoting for its status,
// its scan and action tasks and its worker threads. Usage: mono AgentMonitor.exe [host] [port]
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using dradaria.agent.framework;

namespace dradaria.agent.examples
{
    internal static class AgentMonitor
    {
        private static void Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "localhost";
            string port = args.Length > 1 ? args[1] : "8085";
            ChannelServices.RegisterChannel(new TcpChannel(0), false);
            IRemotingObject agent = (IRemotingObject)Activator.GetObject(typeof(IRemotingObject), "tcp://" + host + ":" + port + "/RemotingObject");

            Console.WriteLine("Status: " + agent.GetServerStatus());
            Console.WriteLine("Scan tasks: " + agent.GetScanTaskCount());
            Console.WriteLine(agent.GetScanTasks("*"));
            Console.WriteLine("Action tasks: " + agent.GetActionTaskCount());
            Console.WriteLine(agent.GetActionTasks("*"));
            Console.WriteLine("Threads: " + agent.GetTotalThreadCount() + " total, " + agent.GetBusyThreadCount() + " busy");
        }
    }
}
