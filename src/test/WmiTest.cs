/*
 * Builds WMI task parameters from a key=value configuration file and runs them through the WMI
 * module obtained from the instance factory, logging the response dump. Reading must finish before
 * the request is built, since the request takes the whole parameter table.
 */
using System;
using System.Collections;
using dradaria.agent.framework.util;
using dradaria.agent.framework;
using System.IO;
using dradaria.agent.factory;

namespace dradaria.agent.test
{
    class WmiTest
    {
        public static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(WmiTest)));
        public void start()
        {
            // 1. simulate WMI call

            if (Logger.IsInfoEnabled)
                Logger.Info("1. Simulating a scan for wmi cpu service");
            simulateWMICall("C:\\Work Branches\\Agent Rework\\Development\\n-central\\agent_win\\agent\\test\\MatrixSample\\WMICPU.conf");
        }

        private void simulateWMICall(string fileName)
        {
            // Read various parameters from the file.
            Hashtable taskParams = new Hashtable();
            try
            {
                using (StreamReader sr = new StreamReader(fileName))
                {
                    string line;

                    while ((line = sr.ReadLine()) != null)
                    {
                        // Trimming first lets indented comments and whitespace-only lines be
                        // skipped by the check below.
                        line = line.Trim();

                        // Skip any blank lines and comments.
                        if (line.Length == 0 || line[0] == '#')
                            continue;

                        // Empty pieces are dropped, so "key=" gives one token and "a=b=c" gives
                        // three; the length test ignores both, and a value containing '=' cannot
                        // be read.
                        string[] tokens = line.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                        if (tokens.Length == 2)
                        {
                            string key = tokens[0];
                            key = key.Trim();
                            string value = tokens[1];
                            value = value.Trim();

                            // Hashtable.Add throws on a repeated key, so a key appearing twice in
                            // the file stops the run with an exception.
                            if (key.Length != 0 && value.Length != 0)
                                taskParams.Add(key, value);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }

            DTORequest dtoRequest = new DTORequest(taskParams);

            NBaseModule wmip = InstanceFactory.GetInstanceOfClass("WMIModule.dll", "dradaria.agent.module.GenericWMIModule.WMI");
                       
            DTOResponse dtoResponse = wmip.Execute(dtoRequest);

            if (Logger.IsInfoEnabled)
                Logger.Info(dtoResponse.dumpToString());
        }
       

    }
}
