using System;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.localAssetScanner
{
    /// <summary>
    /// This machine's asset data, sent with the registration.
    /// </summary>
    public class NALocalAssetScanner
    {
        private static readonly NALocalAssetScanner instance = new NALocalAssetScanner();

        public static NALocalAssetScanner Instance
        {
            get { return instance; }
        }

        public T_KeyValuePair[] InitialCheck()
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }
    }
}
