/*
 * Maps a remote disk share with the given credentials through WNetAddConnection2 and drops it
 * through WNetCancelConnection2. The constructor only stores the values, so Connect must run
 * before the share is used and Disconnect afterwards. A nonzero return code from either call
 * becomes a Win32Exception carrying that code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace dradaria.agent.util
{
    /// <summary>
    /// A connection to a Windows share (\\server\share) with a user's credentials, through mpr.dll.
    /// </summary>
    public class WNetConnection
    {
        private const int RESOURCETYPE_DISK = 1;

        /// <summary>
        /// Field order and Unicode marshaling must match the Windows NETRESOURCE structure; as a
        /// class it is passed by reference, as the API expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string userName, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        private readonly string userName;
        private readonly string password;
        private readonly string remoteName;

        public WNetConnection(string userName, string password, string remoteName)
        {
            this.userName = userName;
            this.password = password;
            this.remoteName = remoteName;
        }

        public void Connect()
        {
            // With no local name, the share is connected without a drive letter.
            NETRESOURCE resource = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpRemoteName = remoteName };
            Check(WNetAddConnection2(resource, password, userName, 0));
        }

        public void Disconnect()
        {
            // Force is true, so the connection is dropped even while files on it are open.
            Check(WNetCancelConnection2(remoteName, 0, true));
        }

        private static void Check(int result)
        {
            if (result != 0) throw new Win32Exception(result);
        }
    }
}
