/*
 * Runs the Dns module, loaded from TCPModule.dll by type name, against one hand-built request and
 * logs the dumped response. A second helper builds a GenericTcp request that has no port entry.
 */
using System;
using System.Collections;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.test
{
    class DnsTest
    {
        public static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(DnsTest)));

        public void start() {
            if (Logger.IsInfoEnabled) { Logger.Info("1. Simulating a sucessful scan with all parameters"); }
            // All values go in as strings, and the prefix is an empty string rather than null.
            this.simulateCall("ns1.dnshost.example", "53", "100000", "", "vendor.example");            
        }

        private void simulateCall(String targetUri, String port, String timeout, String prefix, String target_fqdn) 
        {
            Hashtable moduleProperty = new Hashtable();

            // Hashtable.Add throws on a duplicate key, so each Keys constant used here must be
            // distinct.
            moduleProperty.Add(Keys.TASK_ID, "123123");
            moduleProperty.Add(Keys.TARGET_URI, targetUri);
            moduleProperty.Add(Keys.PORT, port);
            moduleProperty.Add(Keys.TIMEOUT_VAL, timeout);
            moduleProperty.Add(Keys.GenericTCP_Prefix, prefix);
            moduleProperty.Add(Keys.TARGET_FQDN, target_fqdn);            

            DTORequest request = new DTORequest(moduleProperty);

            // The module is created from the assembly file name and the full type name, then used
            // through NBaseModule.
            NBaseModule dns = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.Dns");
            DTOResponse response = dns.Execute(request);

            if (Logger.IsInfoEnabled) { Logger.Info(response.dumpToString()); }
        }

        private void simulateCall_MissingParam(String targetUri, String port, String timeout, String prefix, String validating_string,String cmdString)
        {
            Hashtable moduleProperty = new Hashtable();

            moduleProperty.Add(Keys.TASK_ID, "123123");
            // Unlike simulateCall, this request has no Keys.PORT entry, and it adds a validating
            // string and a command string.
            moduleProperty.Add(Keys.TARGET_URI, targetUri);            
            moduleProperty.Add(Keys.TIMEOUT_VAL, timeout);
            moduleProperty.Add(Keys.GenericTCP_Prefix, prefix);
            moduleProperty.Add(Keys.VALIDATING_STRING, validating_string);
            moduleProperty.Add(Keys.SEND_CMD_STRING, cmdString);
            
            DTORequest request = new DTORequest(moduleProperty);

            NBaseModule genericTcp = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.GenericTcp");
            DTOResponse response = genericTcp.Execute(request);

            if (Logger.IsInfoEnabled) { Logger.Info(response.dumpToString()); }
        }

    }
}
