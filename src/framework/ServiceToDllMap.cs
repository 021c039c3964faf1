/*
 * Holds a Hashtable from service id to T_MMS_Module, rebuilt from each module list the server
 * sends. UpdateModuleMap builds a new table and then swaps the reference, so a reader sees either
 * the old map or the new one, never one half built. The lookups by id return null for an id that
 * is not in the map; getModuleInfo returns a message instead.
 */
using System;
using System.Collections;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The module of each service id, as the server's module list gives it.
    /// </summary>
    public class ServiceToDllMap
    {
        private static readonly ServiceToDllMap instance = new ServiceToDllMap();
        /// <summary>
        /// Replaced as a whole, never edited in place, so a table obtained from getModuleMap keeps
        /// the older entries after an update.
        /// </summary>
        private Hashtable moduleMap = new Hashtable();

        public static ServiceToDllMap Instance
        {
            get { return instance; }
        }

        /// <summary>Service id (int) to T_MMS_Module.</summary>
        public Hashtable getModuleMap()
        {
            return moduleMap;
        }

        public string getModuleInfo(int serviceID)
        {
            T_MMS_Module module = Module(serviceID);
            if (module == null) return "ServiceID: " + serviceID + " is not in the module list";
            return string.Format("ServiceID: {0}\r\nFile: {1}\r\nVersion: {2}\r\nClass: {3}\r\nScheduler: {4}\r\nDownloadPath: {5}",
                serviceID, module.Filename, module.Version, module.ClassName, module.SchedulerType, module.DownloadPath);
        }

        /// <summary>True once a module list has been received.</summary>
        public bool IsUpdated { get; private set; }

        /// <summary>Replaces the map with the given module list; a null list (no answer) leaves it as it is.</summary>
        public void UpdateModuleMap(T_MMS_Module[] modules)
        {
            if (modules == null) return;
            Hashtable map = new Hashtable();
            foreach (T_MMS_Module module in modules)
            {
                // Modules without a ServiceID are left out, and a repeated id keeps the later
                // module of the list; an empty list clears the map and still sets IsUpdated.
                if (module.ServiceID != null) map[module.ServiceID.Value] = module;
            }
            moduleMap = map;
            IsUpdated = true;
        }

        public string getDownloadPath(int serviceID)
        {
            return Module(serviceID)?.DownloadPath;
        }

        public string getDownloadPath(string assemblyName)
        {
            // The file name is compared case-insensitively, and the first match in Hashtable order
            // wins, which is unspecified when several modules share a file name.
            foreach (T_MMS_Module module in moduleMap.Values)
            {
                if (string.Equals(module.Filename, assemblyName, StringComparison.OrdinalIgnoreCase)) return module.DownloadPath;
            }
            return null;
        }

        public string getFileName(int serviceID)
        {
            return Module(serviceID)?.Filename;
        }

        public string getClassName(int serviceID)
        {
            return Module(serviceID)?.ClassName;
        }

        public string getSchedulerType(int serviceID)
        {
            return Module(serviceID)?.SchedulerType;
        }

        private T_MMS_Module Module(int serviceID)
        {
            // The Hashtable indexer gives null for an absent key, so an unknown id yields null
            // rather than an exception.
            return (T_MMS_Module)moduleMap[serviceID];
        }
    }
}
