// Stand-in for the interface discovery module: discovers the network interfaces of this machine
// when the job's device is this machine; no SNMP agent of another device is reached from here.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using dradaria.agent.framework;

namespace dradaria.agent.module.interfacedisco
{
    public class InterfaceDiscovery : NBaseModule
    {
        public override DTOResponse Execute(DTORequest request)
        {
            string device = ModuleResult.Parameter(request, Keys.INTERFACE_DEVICE_URI);
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            bool local = device == "localhost" || device == Dns.GetHostName() || interfaces.Any(i =>
                i.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == device));
            if (!local)
            {
                return ModuleResult.Scan(request, Constant.eCategoryState.UnableToConnect, "Device " + device + " is not reachable from this machine");
            }
            List<string> details = new List<string>();
            foreach (NetworkInterface i in interfaces)
            {
                details.Add(i.Name);
                details.Add(i.OperationalStatus + " " + i.NetworkInterfaceType);
            }
            return ModuleResult.Scan(request, Constant.eCategoryState.Normal, null, details.ToArray());
        }
    }
}
