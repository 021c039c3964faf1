/*
 * Loads module assemblies on demand and hands out one shared instance per class name. A call
 * checks the instance cache first, then the assembly cache. Only when both miss does it download
 * the DLL if the file is absent, load it, and construct the class. Both caches are static, and
 * every lookup and insert happens under one lock, so concurrent callers never load or construct
 * the same key twice.
 */
using System;
using System.Reflection;
using System.IO;
using System.Collections;
using log4net;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.factory
{
    public class InstanceFactory
    {
        private static Hashtable assemblyMap = new Hashtable();
        /// <summary>
        /// Keyed by class name only, so the same class name asked for under a second assembly name
        /// returns the instance made from the first.
        /// </summary>
        private static Hashtable instanceMap = new Hashtable();
        /// <summary>
        /// Ends in a separator, so plain concatenation works: "TCPModule.dll" becomes the base
        /// directory plus ..\modules\TCPModule.dll.
        /// </summary>
        private static string LIB_DIRECTORY = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\modules\");
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(InstanceFactory)));

        public static NBaseModule GetInstanceOfClass(string serviceID)
        {
            throw new Exception("Method not yet implemented");
        }

        
        public static NBaseModule GetInstanceOfClass(string assemblyName, string className)
        {
            NBaseModule retVal = null;
            Assembly assembly;      
            lock (assemblyMap)
            {
                if (Logger.IsDebugEnabled)
                    Logger.Debug("Inside lock");

                // 0. Check if the instance is already cached.
                retVal = instanceMap[className] as NBaseModule;
                if (retVal == null)
                {
                    // 1. Check if assembly has been loaded.
                    assembly = assemblyMap[assemblyName] as Assembly;
                    if (assembly == null)
                    {   
                        string dllPath = LIB_DIRECTORY + assemblyName;
                       // Download the assembly if it is not present in the modules directory.

                       if (!File.Exists(dllPath))
                       {
                            String downloadPath = ServiceToDllMap.Instance.getDownloadPath(assemblyName);
                            if (Logger.IsInfoEnabled)
                                Logger.InfoFormat("Preparing to download dll {0} from {1}", dllPath, downloadPath);
                   
                           FileDownloader.DownloadFromServer(downloadPath, dllPath);
                       }
                        // 2. Load the assembly into Appdomain.
                         if (Logger.IsInfoEnabled)
                                Logger.Info("Preparing to load Dll: " + dllPath);
                        assembly = Assembly.LoadFrom(dllPath);
                        // Add throws on a duplicate key; that cannot happen here because the miss
                        // was checked under the same lock.
                        assemblyMap.Add(assemblyName, assembly);
                        if (Logger.IsInfoEnabled)
                                Logger.Info("Successfully loaded Dll: " + assemblyName);
                    }
                    // 3. Create the instance of the given class.
                    Type classType = assembly.GetType(className, true, true);
                    // GetType above is asked to throw on failure and ignore case, so a missing
                    // class raises an exception before this point, and the class name's case need
                    // not match.
                    if (classType != null)
                    {
                        if (Logger.IsInfoEnabled)
                            Logger.Info("Preparing to retrieve singleton instance of : " + className);
                        BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.CreateInstance;                     
                        // CreateInstance with the type's own name runs the public parameterless
                        // constructor; if the object is not an NBaseModule the cast yields null,
                        // nothing is cached and null is returned.
                        retVal = classType.InvokeMember(classType.Name, bindingFlags, null, null, null) as NBaseModule;
                        if (retVal != null)
                            instanceMap.Add(className, retVal);
                        if (Logger.IsInfoEnabled)
                            Logger.Info("Successfully retrieved singleton instance of : " + className);
                    }
                    
                }

                if (Logger.IsDebugEnabled)
                    Logger.Debug("Leaving critical section and releasing lock");
            }           
            return retVal;
        }
    }
}
