// Stand-in for the module upgrade: downloads the newer version of each module of its FileList into the modules folder.
using System;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.upgrade
{
    public class Upgrade : NBaseModule
    {
        public override DTOResponse Execute(DTORequest request)
        {
            string modules = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "modules");
            string[] files = (string[])request.getTaskParameter()["FileList"];
            foreach (string file in files)
            {
                FileDownloader.DownloadFromServer(ServiceToDllMap.Instance.getDownloadPath(file), Path.Combine(modules, file));
            }
            return ModuleResult.Scan(request, Constant.eCategoryState.Normal, null, "Upgraded", string.Join(",", files));
        }
    }
}
