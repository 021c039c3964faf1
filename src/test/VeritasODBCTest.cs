/*
 * Runs one database ODBC check by hand. The settings go into a Hashtable under VERITAS_ODBC keys
 * plus a few shared ODBC keys, and the table becomes a DTORequest scheduled to run once. A module
 * class loaded by name from a DLL then executes it. start just forwards to simulate, and the two
 * upgrade methods are empty.
 */
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.factory;
using dradaria.agent.framework.util;
using dradaria.agent.framework.Configuration;
using log4net;

namespace dradaria.agent.test
{
    /// <summary>
    /// Summary description for ODBC.
    /// </summary>
    public class VeritasODBCTest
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
            
            para.Add(Keys.VERITAS_ODBC_TargetURI, "192.168.20.133");
            para.Add(Keys.VERITAS_ODBC_DatabaseName, "BEDB");
            para.Add(Keys.VERITAS_ODBC_DatabaseDriver, "SQL Server");
            para.Add(Keys.VERITAS_ODBC_DatabasePort, "1170");
            // Instance, query and timeout use the generic ODBC keys, while target, name, driver,
            // port and credentials use the VERITAS_ODBC ones.
            para.Add(Keys.ODBC_DatabaseInstance, "BKUPEXEC");
            para.Add(Keys.VERITAS_ODBC_DatabaseUsername, "testuser");
            para.Add(Keys.VERITAS_ODBC_DatabasePassword, "<password>");
            para.Add(Keys.ODBC_DatabaseQuery, "Select * from config");
            
            para.Add(Keys.ODBC_TimeOut, "10000");
            // The failed-list, job and warning-list values are passed as raw strings, and the
            // module reads them as it chooses.
            para.Add(Keys.VERITAS_ODBC_FAILED_LIST, ">1,5,6,7,8,9,10,11,12,14,16,20,21,22,23,24");
            para.Add(Keys.VERITAS_ODBC_JOB_GUID, "C7B0856D-32DD-4908-AE26-800F8EC0DCF3");
            para.Add(Keys.VERITAS_ODBC_WARN_LIST, "3");

            //create DTORequest
            DTORequest dr = new DTORequest(para);
            dr.setScheduler("OnceNow");

            //fire it off
            NBaseModule nBaseModule = InstanceFactory.GetInstanceOfClass("VeritasModule.dll", "dradaria.agent.module.veritas.VeritasOdbc");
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
