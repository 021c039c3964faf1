using dradaria.agent.framework;
using dradaria.agent.framework.util;
using System.Collections;
using dradaria.agent.factory; 

namespace dradaria.agent.test
{
    class IntelAMTTest
    {
        public static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(IntelAMTTest)));
        public void start()
        {
            // 1) simulate a sucessful monitoring call 
            if (Logger.IsInfoEnabled)
                Logger.Info("1. Simulating a success IntelAMT monitor call");
            simulateCall("192.168.40.159", 200, "admin", "<amt-password>");

             
            // 2a) simulate a scan with URI points to non-amt device
            if (Logger.IsInfoEnabled)
                Logger.Info("2a. Simulating an unsucessful call Simulating an unsucessful call with URI points to non-amt device");
            simulateCall("192.168.40.11", 200, "admin", "<amt-password>");

            // 2b) simulate a scan with wrong credentials
            if (Logger.IsInfoEnabled)
                Logger.Info("2b. Simulating an unsucessful call with invalid user/passwd");
            simulateCall("192.168.40.159", 200, "admin", "test");
 
            // 2c) simulate a call by NOT specifying mandatory INPUT param
            if (Logger.IsInfoEnabled)
                Logger.Info("2b. Simulating an unsucessful call with missing parameters");
            simulateCall("192.168.40.159", 200, "admin", "");
            }

        #region simulate Intel AMT
        private void simulateCall(string strUri, int timeout, string user, string pass)
        {
            // a. Construct TaskParams (assume values from DB).
            Hashtable taskParams = new Hashtable();

            taskParams.Add(Keys.TARGET_URI, strUri);
            taskParams.Add(Keys.TIMEOUT_VAL, timeout.ToString());
            taskParams.Add(Keys.PORT, "16992");
            if (!string.IsNullOrEmpty(user))
            {
                taskParams.Add(Keys.INTELAMT_USER, user);
            }
            if (!string.IsNullOrEmpty(pass))
            {
                taskParams.Add(Keys.INTERAMT_PASSWORD, pass);
            }
            taskParams.Add(Keys.INTERAMT_NORMALRES, "0,11");
   
            // b. Construct DTORequest object with the task ID and task parameters.
            DTORequest dtoRequest = new DTORequest();
            dtoRequest.TaskID = 221;
            dtoRequest.SetTaskParameters(taskParams);

            // c. Obtain an instance of the monitoring module from InstanceFactory.
              NBaseModule intelAMTMonitoringModule = InstanceFactory.GetInstanceOfClass("IntelAMTModule.dll","dradaria.agent.module.IntelAMTModule.IntelAMTMonitor");
                                 
            // d. Call "Execute(dtoRequest)", obtain result object DTOResponse.
            DTOResponse dtoResponse = intelAMTMonitoringModule.Execute(dtoRequest);



            // e. Print out dtoResponse content.
            if (Logger.IsInfoEnabled)
                Logger.Info(dtoResponse.dumpToString());
        }
        #endregion
    }
}
