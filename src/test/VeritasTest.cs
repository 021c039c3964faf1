/*
 * Runs the module class named in the factory call once with a fixed request and logs the response
 * dump at Debug level. The request carries a target, a directory, file-name prefix and suffix, a
 * search string, an offset and job-status lists.
 */
using System.Collections;

using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.factory;

namespace dradaria.agent.test
{
    public class VeritasTest
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(VeritasTest)));
        public void start()
        {

            DTORequest request = new DTORequest(
                new Hashtable() 
                    {
                    {Keys.TASK_ID,"176"},
                    {Keys.VERITAS_ODBC_TargetURI,"192.168.20.133"},
                    {Keys.VERITAS_DIRECTORY,"C:\\Documents and Settings\\Administrator\\Desktop"},
                    {Keys.VERITAS_SUFFIX,".txt"},
                    {Keys.VERITAS_PREFIX,"*bex"},
                    {Keys.VERITAS_SEARCH_STRING,"Fail"},
                    {Keys.VERITAS_OFFSET,"2400"},
                    {Keys.VERITAS_JobStatusListFailed,">1,5,6"},
                    {Keys.VERITAS_JobStatusListWarning,"BEDB"},
                    {Keys.VERITAS_STATUS_SPEC,"3,4"},
                    });
            // The scheduler mode is set on the request before Execute runs.
            request.setScheduler("OnceNow");
            NBaseModule objModule = InstanceFactory.GetInstanceOfClass("VeritasModule.dll", "dradaria.agent.module.veritas.Veritas");
            DTOResponse ret = objModule.Execute(request);

            if (Logger.IsDebugEnabled) Logger.Debug(ret.dumpToString());

        }
    }
}
