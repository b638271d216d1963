/*
 * Reports whether the current process runs in an ICA or RDP remote session. It asks the Windows
 * Terminal Services API for the client protocol type of the current session, reads one value from
 * the returned native buffer and frees it at once.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeLor
{
    public class TerminalSessionHelpers
    {
        /// <summary>
        /// -1 selects the session that the calling process belongs to.
        /// </summary>
        private static int WTS_CURRENT_SESSION = -1;

        /// <summary>
        /// Members are passed as their numeric values from 0 up, so their order must match the
        /// native info class numbering.
        /// </summary>
        private enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo
        }

        [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll", ExactSpelling = true, SetLastError = false)]
        public static extern void WTSFreeMemory(IntPtr memory);

        public static RemoteMode? DetermineRemoteMode()
        {
            IntPtr buffer;
            uint bytesReturned;
            // IntPtr.Zero targets the local server, and a failed query returns null before any
            // buffer has to be freed.
            if (!WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, WTS_INFO_CLASS.WTSClientProtocolType, out buffer, out bytesReturned))
                return null;

            // The protocol type is a 16-bit value: 0 means a local console, 1 ICA and 2 RDP.
            var modeId = Marshal.ReadInt16(buffer);
            WTSFreeMemory(buffer);
            // A console session, any unknown value and a failed query all give null.
            switch (modeId) {
                case 1:
                    return RemoteMode.ICA;
                case 2:
                    return RemoteMode.RDP;
                default:
                    return null;
            }
        }
    }
}
