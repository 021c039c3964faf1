using System;
using System.Collections;
using dradaria.agent.framework.util;
using dradaria.agent.framework;
using dradaria.agent.factory;  



namespace dradaria.agent.test
{
    class ImapTest
    {
        public static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ImapTest)));
        public void start()
        {
            // 1) simulate a sucessful scan with all parameters (timeout, prefix, and validating_string being OPTIONAL) 
            if (Logger.IsInfoEnabled)
                Logger.Info("1. Simulating a sucessful scan with all parameters");
            simulateCall("192.168.20.3", "143", "200000", "LOGIN xxxx xxxxx \r\n", "OK");

   
            // 2) simulate a scan with an invalid timeout and validating string
            if (Logger.IsInfoEnabled)
                Logger.Info("3. Simulating a sucessful scan with all parameters");
            simulateCall("192.168.20.3", "143", "kkkk", "LOGIN xxxx xxxxx \r\n", "bbbbb");
            
            // 3) simulate a scan without a validating string
            if (Logger.IsInfoEnabled)
                Logger.Info("3. Simulating a msiconfigred by NOT specifying mandatory INPUT param: Target URI");
            simulateCall("192.168.20.3", "143", "200000", "LOGIN xxxx xxxxx \r\n", null);

            }

        #region simulate IMAP
        private void simulateCall(string targetUri, string port, string timeout, string cmdString, string validating_string)
        {
            // a. Construct TaskParams (assume values from DB).
            Hashtable taskParams = new Hashtable();
            taskParams.Add(Keys.TASK_ID, "123123");
            taskParams.Add(Keys.TARGET_URI, targetUri);
            taskParams.Add(Keys.PORT, port);
            taskParams.Add(Keys.TIMEOUT_VAL, timeout);
            taskParams.Add(Keys.VALIDATING_STRING, validating_string);
            taskParams.Add(Keys.SEND_CMD_STRING, cmdString);
            
     
            // b. Construct DTORequest object with the task parameters.
            DTORequest dtoRequest = new DTORequest(taskParams);

            // c. Obtain an instance of the monitoring module from InstanceFactory.
           NBaseModule tcpM3 = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.IMAP");
            // d. Call "Execute(dtoRequest)", obtain result object DTOResponse.
            
            DTOResponse dtoResponse = tcpM3.Execute(dtoRequest);
          


            // e. Print out dtoResponse content.
            if (Logger.IsInfoEnabled)
                Logger.Info(dtoResponse.dumpToString());
        }

        /// <summary>
        /// NOTE - For testing Module Validation - for now nothing to do if mandaotry INPUT params are missing in TaskParams
        /// Currently, the Exception is thrown by the NBaseMonitoringModule base class
        ///        However we can override in TcpIP module, perform validation 
        /// </summary>
        /// <param name="targetUri"></param>
        /// <param name="port"></param>
        /// <param name="timeout"></param>
        /// <param name="prefix"></param>
        /// <param name="validating_string"></param>
        /// <param name="cmdString"></param>


        private void simulateCall_MissingParam(string targetUri, string port, string timeout,
          string prefix, string validating_string, string cmdString)
        {
            // a. Construct TaskParams (assume values from DB).
            Hashtable taskParams = new Hashtable();
            taskParams.Add(Keys.TASK_ID, "123123");
            taskParams.Add(Keys.TARGET_URI, targetUri);
            taskParams.Add(Keys.TIMEOUT_VAL, timeout);
            taskParams.Add(Keys.VALIDATING_STRING, validating_string);
            taskParams.Add(Keys.SEND_CMD_STRING, cmdString);

            // b. Construct DTORequest object with the task parameters.
            DTORequest dtoRequest = new DTORequest(taskParams);

            // c. Obtain an instance of the monitoring module from InstanceFactory.
          NBaseModule tcpM3 = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.IMAP");
            // d. Call "Execute(dtoRequest)", obtain result object DTOResponse.
            DTOResponse dtoResponse = tcpM3.Execute(dtoRequest);



            // e. Print out dtoResponse content.
            if (Logger.IsInfoEnabled)
                Logger.Info(dtoResponse.dumpToString());
        }
        #endregion
    }
}
