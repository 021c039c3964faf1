using System;
using Microsoft.Win32;

namespace dradaria.agent.framework.util
{
    public static class RegistryUtil
    {
        /// <summary>The services Windows starts in safe mode with networking: one subkey each, default value "Service".</summary>
        private const string SafeBootNetworkKey = @"SYSTEM\CurrentControlSet\Control\SafeBoot\Network";

        public static void AddServiceToSafeBootWithNetwork(string serviceName)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SafeBootNetworkKey + "\\" + serviceName))
            {
                key.SetValue("", "Service");
            }
        }

        public static void RemoveServiceFromSafeBootWithNetwork(string serviceName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SafeBootNetworkKey, true))
            {
                if (key != null) key.DeleteSubKeyTree(serviceName, false);
            }
        }
    }
}
