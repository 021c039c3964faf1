/*
 * Runs the LocalIp class from TCPModule.dll once with a minimal request and logs the response dump
 * at Info level.
 */
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.factory;

namespace dradaria.agent.test {
    class LocalIPTest { 
        public static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(LocalIPTest)));
        public void start() {  
            DTORequest request = simulateRequest();           
            NBaseModule objModule = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.LocalIp");
            DTOResponse ret = objModule.Execute(request);
            if (Logger.IsInfoEnabled) Logger.Info(ret.dumpToString());
        }

        private DTORequest simulateRequest() {
            // The collection initializer calls Hashtable.Add for each pair, so only a task id and
            // the loopback target are sent.
            DTORequest request = new DTORequest(
                new Hashtable() { 
                    {Keys.TASK_ID,"123123"}, 
                    {Keys.TARGET_URI, "127.0.0.1"}
                });

            return request;
        }       

    }
}
