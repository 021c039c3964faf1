using System;
using dradaria.agent.framework.serverproxy;

namespace WUAManager
{
    public class WUAConfigManager
    {
        public static void GenerateConfigData(T_Config[] configData)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }
    }
}
