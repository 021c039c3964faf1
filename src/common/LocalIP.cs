/*
 * Finds the local IPv4 address of the interface that carries the default route. GetLocalIP reads
 * the Windows IP Helper routing table and address table using a two-call size probe. It picks the
 * zero-destination, zero-mask route with the lowest Metric1, then maps that route's interface
 * index to a row in the address table. The two structs mirror the native rows so the unmanaged
 * buffers can be walked by stride. If any step fails or finds nothing, it falls back to resolving
 * the host name through DNS and takes the first IPv4 entry.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace dradaria.agent.common {
    class LocalIP {
        /// <summary>
        /// Fills the buffer with a 32-bit entry count followed by that many MIB_IPFORWARDROW
        /// records. Given a null buffer, it writes the needed byte count into pdwSize and returns
        /// 122, which GetLocalIP uses to size its allocation.
        /// </summary>
        [DllImport("Iphlpapi.dll")]
        public static extern uint GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

        /// <summary>
        /// Uses the same layout for the address table, a count followed by MIB_IPADDRROW entries,
        /// and the same size-probe protocol.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern uint GetIpAddrTable(IntPtr pIpAddrTable, ref int pdwSize, bool bOrder);

        /// <summary>
        /// The sequential layout must match the native row byte for byte. GetLocalIP steps by
        /// Marshal.SizeOf of this type, so adding or widening a field shifts every later row. Five
        /// Int32 plus two UInt16 give a 24-byte stride.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_IPADDRROW {
            /// <summary>
            /// Holds the octets in network byte order; GetLocalIP swaps them before formatting.
            /// </summary>
            public Int32 dwAddr;
            /// <summary>
            /// Matched against the chosen default route's dwForwardIfIndex.
            /// </summary>
            public Int32 dwIndex;
            public Int32 dwMask;
            public Int32 dwBCastAddr;
            public Int32 dwReasmSize;
            public UInt16 unused1;
            public UInt16 unused2;
        }

        /// <summary>
        /// Fourteen UInt32 fields give a 56-byte stride; the same layout rule applies as for
        /// MIB_IPADDRROW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_IPFORWARDROW {
            public UInt32 dwForwardDest;
            public UInt32 dwForwardMask;
            public UInt32 dwForwardPolicy;
            public UInt32 dwForwardNextHop;
            public UInt32 dwForwardIfIndex;
            public UInt32 dwForwardType;
            public UInt32 dwForwardProto;
            public UInt32 dwForwardAge;
            public UInt32 dwForwardNextHopAS;
            /// <summary>
            /// When several default routes exist, the lowest Metric1 wins.
            /// </summary>
            public UInt32 dwForwardMetric1;
            public UInt32 dwForwardMetric2;
            public UInt32 dwForwardMetric3;
            public UInt32 dwForwardMetric4;
            public UInt32 dwForwardMetric5;
        }

        /// <summary>
        /// Returns true with address set when an IPv4 address is found, otherwise false with
        /// address null. The route-table path runs first, and the DNS path runs only when it yields
        /// nothing.
        /// </summary>
        public static bool GetLocalIP(out string address) {
            address = null;

            IntPtr pForwardTable = IntPtr.Zero;
            IntPtr pIpAddxTable = IntPtr.Zero;
            int dwForwardSize = 0;
            UInt32 retVal = 0;
            bool result = false;

            try {

                // With a null buffer and size 0, the call reports the required size instead of
                // data.
                retVal = GetIpForwardTable(IntPtr.Zero, ref dwForwardSize, false);
                if (retVal == 122)//ERROR_INSUFFICIENT_BUFFER
                {
                    pForwardTable = Marshal.AllocHGlobal(dwForwardSize);
                    retVal = GetIpForwardTable(pForwardTable, ref dwForwardSize, false);
                }

                // Any other code from either call skips to the finally block and then to the DNS
                // fallback.
                if (retVal == 0)//NO_ERROR
                {
                    //find default destination: 0.0.0.0
                    int cbSize = 0;
                    retVal = GetIpAddrTable(IntPtr.Zero, ref cbSize, false);
                    if (retVal == 122)//ERROR_INSUFFICIENT_BUFFER
                    {
                        pIpAddxTable = Marshal.AllocHGlobal(cbSize);
                        retVal = GetIpAddrTable(pIpAddxTable, ref cbSize, false);
                    }

                    if (retVal == 0) {
                        bool entryFound = false;
                        UInt32 forwardMetric = 0;
                        UInt32 forwardIfIndex = 0;

                        Type t = typeof(MIB_IPFORWARDROW);
                        // The first DWORD of the buffer is the row count, and rows start 4 bytes
                        // in.
                        int cnt = Marshal.ReadInt32(pForwardTable);
                        IntPtr p = (IntPtr)((long)pForwardTable + 4);
                        while (cnt-- > 0) {
                            MIB_IPFORWARDROW x = (MIB_IPFORWARDROW)Marshal.PtrToStructure(p, t);
                            // Strict less-than keeps the earlier row on ties; for example, metrics
                            // 25, 10, 10 select the first row with 10.
                            if (x.dwForwardDest == 0x00000000 && x.dwForwardMask == 0x00000000) {
                                if (!entryFound) {
                                    forwardMetric = x.dwForwardMetric1;
                                    forwardIfIndex = x.dwForwardIfIndex;
                                    entryFound = true;
                                } else if (x.dwForwardMetric1 < forwardMetric) {
                                    forwardMetric = x.dwForwardMetric1;
                                    forwardIfIndex = x.dwForwardIfIndex;
                                }
                            }
                            p = (IntPtr)((long)p + Marshal.SizeOf(t));
                        }

                        // Without a default route, the address table is never scanned and address
                        // stays null.
                        if (entryFound) {
                            t = typeof(MIB_IPADDRROW);
                            cnt = Marshal.ReadInt32(pIpAddxTable);
                            p = (IntPtr)((long)pIpAddxTable + 4);

                            while (cnt-- > 0) {
                                MIB_IPADDRROW x = (MIB_IPADDRROW)Marshal.PtrToStructure(p, t);
                                // The first address row on that interface wins, even if the
                                // interface holds several addresses.
                                if (x.dwIndex == forwardIfIndex) {

                                    // On little-endian hosts, NetworkToHostOrder reverses the
                                    // wire-order bytes, so the first octet lands in the top 8
                                    // bits, which IPToString prints first.
                                    address = IPToString(IPAddress.NetworkToHostOrder(x.dwAddr));
                                    result = true;
                                    break;
                                }
                                p = (IntPtr)((long)p + Marshal.SizeOf(t));
                            }
                        }
                    }
                }
            } finally {
                // Runs even if marshalling throws; each buffer is freed only if it was allocated.
                if (pForwardTable != IntPtr.Zero)
                    Marshal.FreeHGlobal(pForwardTable);
                if (pIpAddxTable != IntPtr.Zero)
                    Marshal.FreeHGlobal(pIpAddxTable);
            }

            // Any resolution exception is swallowed and leaves result false.
            if (!result) {
                try {
                    IPHostEntry ipHostEntry = Dns.GetHostEntry(Dns.GetHostName());
                    IPAddress[] addressList = ipHostEntry.AddressList;
                    foreach (IPAddress ip in addressList) {
                        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                            address = ip.ToString();
                            result = true;
                            break;
                        }
                    }
                } catch { };
            }

            return result;
        }

        /// <summary>
        /// Prints the most significant byte first. The &amp; 0xFF is needed because &gt;&gt; on a
        /// negative int sign-extends. With a first octet of 192, ipaddr is negative and ipaddr
        /// &gt;&gt; 24 is -64, which the mask turns back into 192.
        /// </summary>
        private static string IPToString(int ipaddr) {
            return String.Format("{0}.{1}.{2}.{3}",
                                    (ipaddr >> 24) & 0x000000FF,
                                    (ipaddr >> 16) & 0x000000FF,
                                    (ipaddr >> 8) & 0x000000FF,
                                    (ipaddr >> 0) & 0x000000FF);
        }
    }
}
