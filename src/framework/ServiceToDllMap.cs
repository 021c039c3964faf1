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

        public static ServiceToDllMap Instance
        {
            get { return instance; }
        }

        public Hashtable getModuleMap()
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public string getModuleInfo(int serviceID)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public bool IsUpdated
        {
            get { throw new NotImplementedException("Server link (issue 3)"); }
        }

        public void UpdateModuleMap(T_MMS_Module[] modules)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public string getDownloadPath(int serviceID)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public string getDownloadPath(string assemblyName)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public string getFileName(int serviceID)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public string getClassName(int serviceID)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public string getSchedulerType(int serviceID)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }
    }
}
