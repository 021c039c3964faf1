/*
 * Builds a flat list of key/value pairs describing this machine from Environment, a WMI helper and
 * the network adapters. The single shared instance holds no state, so each InitialCheck call
 * collects fresh values.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.wmi.common;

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

        /// <summary>Name, domain, operating system and, for each active network adapter, its MAC and IPv4 addresses.</summary>
        public T_KeyValuePair[] InitialCheck()
        {
            List<T_KeyValuePair> asset = new List<T_KeyValuePair>();
            Add(asset, "ComputerName", Environment.MachineName);
            Add(asset, "Domain", Environment.UserDomainName);
            Add(asset, "OperatingSystem", Environment.OSVersion.VersionString);
            Add(asset, "OSArchitecture", WMIHelper.GetOSArchitecture().ToString());
            Add(asset, "ProcessorCount", Environment.ProcessorCount.ToString());
            // Keys repeat: each adapter that is up and not loopback adds one MACAddress pair
            // followed by its IPv4 IPAddress pairs, so only their order ties an address to its
            // adapter. For example, two adapters with one address each give MAC, IP, MAC, IP.
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                Add(asset, "MACAddress", adapter.GetPhysicalAddress().ToString());
                foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                {
                    // IPv6 addresses on the same adapter are left out.
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork) Add(asset, "IPAddress", address.Address.ToString());
                }
            }
            return asset.ToArray();
        }

        private static void Add(List<T_KeyValuePair> asset, string key, string value)
        {
            asset.Add(new T_KeyValuePair { Key = key, Value = value });
        }
    }
}
