/*
 * Runs the PING module, loaded from TCPModule.dll, three times and logs each response. The runs
 * use a host name, the string "145.25.b", and a request whose timeout is null.
 */
using System;
using System.Collections;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.test
{
    class PingTest
    {
        public static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(PingTest)));

        public PingTest() {
        }

        public void start() {
            if (Logger.IsInfoEnabled) { Logger.Info("1. Simulating a sucessful scan with all parameters"); }
            // The arguments are timeout "2000000", interval "20", packet count "4", packet size
            // "32" and TTL "128".
            this.simulateCall("www.google.com", "2000000", "20", "4", "32", "128");
            if (Logger.IsInfoEnabled) { Logger.Info("3. Simulating a sucessful scan with all parameters"); }
            // "145.25.b" is not a valid dotted IPv4 literal.
            this.simulateCall("145.25.b", "20000", "20", "4", "32", "128");
            if (Logger.IsInfoEnabled) { Logger.Info("3. Simulating a msiconfigred by NOT specifying mandatory INPUT param: Target URI"); }
            // By position, this passes target "145.25.b", interval "20000", an empty packet count,
            // packet size "4" and TTL "32", with the timeout null.
            this.simulateCall_MissingParam("145.25.b", "20000","", "4", "32");            
        }

        private void simulateCall(String targetUri, String timeout, String interval, String package_number, String package_size, String default_ttl) {
            Hashtable moduleProperty = new Hashtable();
       
            moduleProperty.Add(Keys.TASK_ID,"123123");
            moduleProperty.Add(Keys.TARGET_URI, targetUri);
            // Hashtable accepts null values, so the missing-parameter run stores null under this
            // key rather than leaving the key out.
            moduleProperty.Add(Keys.TIMEOUT_VAL, timeout);
            moduleProperty.Add(Keys.INTERVAL, interval);
            moduleProperty.Add(Keys.PACKET_NUMBER, package_number);
            moduleProperty.Add(Keys.PACKET_SIZE, package_size);
            moduleProperty.Add(Keys.DEFAULT_TTL, default_ttl);
            
            DTORequest request = new DTORequest(moduleProperty);
            
            NBaseModule ping = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.PING");
            DTOResponse response = ping.Execute(request);

            if (Logger.IsInfoEnabled) { Logger.Info(response.dumpToString()); }
        }

        private void simulateCall_MissingParam(String targetUri, String interval, String package_number, String package_size, String default_ttl) {
            // Arguments are passed through by position, with null in the timeout slot.
            this.simulateCall(targetUri, null, interval, package_number, package_size, default_ttl);
        }

    }
}
