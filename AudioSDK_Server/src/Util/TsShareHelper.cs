using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace AudioSDK_Server.Util
{
    /// <summary>
    /// The RDP session's client drive shares, \\tsclient\X, and their mapping to drive letters
    /// through mpr.dll.
    /// </summary>
    public class TsShareHelper : IDisposable
    {
        private const int RESOURCETYPE_DISK = 1;

        [StructLayout(LayoutKind.Sequential)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType = RESOURCETYPE_DISK;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string username, int flags);

        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// The client drive shares that exist, from \\tsclient\A to \\tsclient\Z.
        /// </summary>
        public IEnumerable<string> GetUncPaths()
        {
            for (var letter = 'A'; letter <= 'Z'; letter++)
            {
                var unc = @"\\tsclient\" + letter;
                if (Directory.Exists(unc))
                    yield return unc;
            }
        }

        /// <summary>
        /// Maps the share to the bare drive letter given ("Z" becomes Z:); returns 0 on success,
        /// else the error code.
        /// </summary>
        public int MapUncPath(string unc, string letter)
        {
            return WNetAddConnection2(new NETRESOURCE {lpLocalName = letter + ":", lpRemoteName = unc}, null, null, 0);
        }

        public int UnmapPath(string drive, bool force)
        {
            return WNetCancelConnection2(drive, 0, force);
        }

        public void Dispose()
        {
        }
    }
}
