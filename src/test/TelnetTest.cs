/*
 * A manual test driver for the Telnet class in TCPModule.dll. It builds a request Hashtable,
 * executes the module loaded through InstanceFactory and logs the response dump at Info level.
 * start sends two calls to the loopback host with an empty command string.
 */
using System.Collections;

using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.factory;

namespace dradaria.agent.test {
    class TelnetTest {
        public static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(TelnetTest)));

        public void start() {
            if (Logger.IsInfoEnabled) Logger.Info("1. Simulating a sucessful scan with all parameters");
            // Uses port 23 with an empty SEND_CMD_STRING.
            simulateCall("127.0.0.1", "23", "20000", "");

            if (Logger.IsInfoEnabled) Logger.Info("3. Simulating a sucessful scan with all parameters");
            // Makes the same call with a non-numeric port.
            simulateCall("127.0.0.1", "x", "20000", "");

        }

        private void simulateCall(string targetUri, string port, string timeout, string cmdString) {
            Hashtable inParam = new Hashtable();

            inParam.Add(Keys.TASK_ID, "123123");
            inParam.Add(Keys.TARGET_URI, targetUri);
            inParam.Add(Keys.PORT, port);
            inParam.Add(Keys.TIMEOUT_VAL, timeout);
            inParam.Add(Keys.SEND_CMD_STRING, cmdString);

            DTORequest request = new DTORequest(inParam);

            NBaseModule objModule = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.Telnet");

            DTOResponse ret = objModule.Execute(request);

            if (Logger.IsInfoEnabled) Logger.Info(ret.dumpToString());
        }


        /// <summary>
        /// Omits PORT and adds prefix and validating-string keys to the command string.
        /// </summary>
        private void simulateCall_MissingParam(string targetUri, string port, string timeout, string prefix, string validating_string, string cmdString) {
            Hashtable inParam = new Hashtable();

            inParam.Add(Keys.TASK_ID, "123123");
            inParam.Add(Keys.TARGET_URI, targetUri);
            inParam.Add(Keys.TIMEOUT_VAL, timeout);
            inParam.Add(Keys.GenericTCP_Prefix, prefix);
            inParam.Add(Keys.VALIDATING_STRING, validating_string);
            inParam.Add(Keys.SEND_CMD_STRING, cmdString);

            DTORequest request = new DTORequest(inParam);

            NBaseModule objModule = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.Telnet");

            DTOResponse ret = objModule.Execute(request);

            if (Logger.IsInfoEnabled) Logger.Info(ret.dumpToString());
        }
    }
}
