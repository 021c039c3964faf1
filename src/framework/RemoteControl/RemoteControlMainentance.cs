using System;
using dradaria.agent.framework.serverproxy;

namespace RemoteControl
{
    /// <summary>
    /// Keeps the remote control (RSM, VNC) configuration the server sends.
    /// </summary>
    public class RemoteControlMainentance
    {
        private static readonly RemoteControlMainentance instance = new RemoteControlMainentance();

        public static RemoteControlMainentance Instance
        {
            get { return instance; }
        }

        public void SetConfigValue(string key, string value)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }

        public void DealWithRSMConfigType(T_Config[] configData)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }

        public void DealWithVNCConfigType(T_Config[] configData)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }
    }
}
