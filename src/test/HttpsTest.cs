/*
 * A manual test driver for the HTTPS class in TCPModule.dll, built the same way as the HTTP
 * driver. A Hashtable of string parameters is wrapped in a DTORequest and executed by a module
 * loaded through InstanceFactory, and the response dump is logged. start runs five calls against
 * port 443 on one public host.
 */
using System.Collections;

using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.factory;

namespace dradaria.agent.test
{
    class HttpsTest
    {
        public static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(HttpsTest)));
        public void start()
        {
            if (Logger.IsInfoEnabled) Logger.Info("1. Simulating a sucessful scan with all parameters");
            // Here prefix comes before http_url in the argument order; both are empty strings in
            // this call.
            simulateCall("www.verisign.com", "443", "200000", "", "", "200;202", "404;301");

            if (Logger.IsInfoEnabled) Logger.Info("2. Simulating a sucessful scan with optional parameters, no http_url");
            simulateCall("www.verisign.com", "443", "200000", "", null, "200;202", "404;301");

            if (Logger.IsInfoEnabled) Logger.Info("3a. Simulating a scan with a wrong ip adress");
            // The host string ends in a dot, so it has only three octets.
            simulateCall("122.122.112.", "443", "200000", "", null, "200;202", "404;301");

            if (Logger.IsInfoEnabled) Logger.Info("3b. Simulating a scan with a wrong ip adress");
            // Passes a non-numeric port.
            simulateCall("www.verisign.com", "x", "200000", "", null, "200;202", "404;301");

            if (Logger.IsInfoEnabled) Logger.Info("4. Simulating a msiconfigred by NOT specifying mandatory INPUT param: Target URI");
            simulateCall("www.verisign.com", "443", "200000", "", null, "200;202", "404;301");


        }

        private void simulateCall(string targetUri, string port, string timeout, string prefix, string http_url, string normal_responsecode, string warning_responsecode)
        {
            Hashtable inParam = new Hashtable();

            inParam.Add(Keys.TASK_ID, "123123");
            inParam.Add(Keys.TARGET_URI, targetUri);
            inParam.Add(Keys.PORT, port);
            inParam.Add(Keys.TIMEOUT_VAL, timeout);
            inParam.Add(Keys.HTTP_URL, http_url);
            inParam.Add(Keys.NORMAL_RESPONSECODE, normal_responsecode);
            inParam.Add(Keys.WARNING_RESPONSECODE, warning_responsecode);

            DTORequest request = new DTORequest(inParam);

            NBaseModule objModule = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.HTTPS");

            DTOResponse ret = objModule.Execute(request);

            if (Logger.IsInfoEnabled) Logger.Info(ret.dumpToString());
        }

        private void simulateCall_MissingParam(string targetUri, string port, string prefix, string http_url, string normal_responsecode, string warning_responsecode)
        {
            // Forwards a null timeout, so TIMEOUT_VAL is added with a null value.
            simulateCall(targetUri, port, null, prefix, http_url, normal_responsecode, warning_responsecode);
        }
    }
}
