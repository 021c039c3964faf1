/*
 * Drives a single ODBC query task by hand. It fills a Hashtable with the task settings, wraps it
 * in a DTORequest scheduled to run once, and executes it through a module class loaded by name
 * from a DLL. start only forwards to simulate, and the two upgrade methods do nothing.
 */
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.factory;
using dradaria.agent.framework.util;
using dradaria.agent.framework.Configuration;
using log4net;
using System.Text.RegularExpressions;

namespace dradaria.agent.test
{
    /// <summary>
    /// Summary description for ODBC.
    /// </summary>
    public class ODBCTest
    {

        public void start()
        {
            simulate();
        }

        public void simulate()
        {
            Hashtable para = new Hashtable();
            
            //set config
            para.Add(Keys.TASK_ID, "176");
            
            para.Add(Keys.TARGET_URI, "192.168.40.20");
            para.Add(Keys.ODBC_DatabaseDriver, "SQL Server");
            para.Add(Keys.ODBC_DatabasePort, "1433");
            para.Add(Keys.ODBC_DatabaseName, "config");
            para.Add(Keys.ODBC_DatabaseUsername, "sa");
            para.Add(Keys.ODBC_DatabasePassword, "<password>");
            para.Add(Keys.ODBC_DatabaseQuery, "Select * from config");
            
            para.Add(Keys.ODBC_TimeOut, "60000");
            
            // Column settings come in indexed Name and Regex pairs, numbered from 0 upward with no
            // gaps in this task.
            para.Add("Column.0.Name","KEY");
            para.Add("Column.0.Regex","test");
            para.Add("Column.1.Name", "VALUE");
            para.Add("Column.1.Regex", "test");
            para.Add("Column.2.Name", "Editable");
            para.Add("Column.2.Regex", "test");


            //create DTORequest
            DTORequest dr = new DTORequest(para);
            dr.setScheduler("OnceNow");

            //fire it off
            NBaseModule nBaseModule = InstanceFactory.GetInstanceOfClass("ODBCModule.dll", "dradaria.agent.module.odbc.Generic");
            // The returned response is not read, and no null check guards the loaded module here.
            nBaseModule.Execute(dr);
        }

        public void simulateAgentUpgrade()
        {
        }

        public void simulateUpdateClientUpgrade()
        {
        }
    }
}
