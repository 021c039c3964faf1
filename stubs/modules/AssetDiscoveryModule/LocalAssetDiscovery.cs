// Stand-in for the asset discovery module: discovers this machine's own asset data.
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.localAssetScanner;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.module.asset
{
    public class LocalAssetDiscovery : NBaseModule
    {
        public override DTOResponse Execute(DTORequest request)
        {
            List<string> details = new List<string>();
            foreach (T_KeyValuePair asset in NALocalAssetScanner.Instance.InitialCheck())
            {
                details.Add(asset.Key);
                details.Add(asset.Value);
            }
            return ModuleResult.Scan(request, Constant.eCategoryState.Normal, null, details.ToArray());
        }
    }
}
