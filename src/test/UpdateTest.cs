/*
 * Drives the upgrade module once by hand. It builds task parameters naming the upgrade service and
 * the module DLLs to process, wraps them in a request scheduled to run once immediately, and
 * executes it through the instance factory.
 */
using System;
using System.Collections;
using dradaria.agent.framework.util;
using dradaria.agent.framework;
using dradaria.agent.factory;

namespace dradaria.agent.test
{
    public class UpdateTest
    {
        public void start() {
            simulateModuleUpgrade();
        }
        public void simulateModuleUpgrade()
        {
            Hashtable taskParams = new Hashtable();
            taskParams.Add(Keys.TASK_ID, "203");
            taskParams.Add(Keys.SERVICE_ID, ModuleInfo.UPGRADE_TASK_SERVICE_ID);
            string[] fileNames = new string[]  { "TCPModule.dll", "SnmpModule.dll" };
            // Stored as a string array under the literal key "FileList" rather than a Keys
            // constant.
            taskParams.Add("FileList", fileNames);

            Hashtable ht = new Hashtable();
            ht["TCPModule.dll"] = "EC-4B-8D-48-B8-6B-0D-F2-64-4D-44-39-94-4B-C1-F3";
            ht["SnmpModule.dll"] = "56-CA-2C-9E-8E-E5-4D-D5-28-FC-4F-E3-56-BD-6C-C8";
            // The key is present but carries a null value.
            taskParams.Add("Version", null); 
            
            DTORequest dtoRequest = new DTORequest(taskParams);
            dtoRequest.setScheduler("OnceNow");
           
            NBaseModule upgradeModule = InstanceFactory.GetInstanceOfClass("UpgradeModule.dll", "dradaria.agent.module.upgrade.Upgrade");

            // d. Call "Execute(dtoRequest)".
            upgradeModule.Execute(dtoRequest);
        }

        public void simulateAgentUpgrade()
        {

        }

        public void simulateUpdateClientUpgrade()
        {

        }
    }
}
