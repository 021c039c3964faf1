using System;
using dradaria.agent.framework.serverproxy;

namespace WSUSManager
{
    public class WSUSConfigManager
    {
        public static void GenerateWSUSGrpConfig(T_Config[] configData)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }

        public static void GenerateWSUSServerConfig(T_Config[] configData)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }

        public static void SubmitPatchApprovals(T_Config[] configData)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }
    }
}
