/*
 * Lists the terminal-services sessions on the local server through wtsapi32 and returns each
 * native session entry as a managed WTS_SESSION_INFO. The enum and struct mirror the native
 * layouts so Marshal.PtrToStructure can read the buffer that WTSEnumerateSessions allocates.
 */
using System;
using System.Runtime.InteropServices;

namespace Brarovo.Deployment.CustomActions.Framework
{
    public class WinApi
    {
        [DllImport("wtsapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int WTSEnumerateSessions(IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] int reserved,
            [MarshalAs(UnmanagedType.U4)] int version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] out int pCount);

        [DllImport("wtsapi32.dll", ExactSpelling = true)]
        static extern void WTSFreeMemory(IntPtr memory);

        public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        public static WTS_SESSION_INFO[] EnumWtsSessions()
        {
            IntPtr ppSessionInfo = new IntPtr();
            int count;

            // WTSEnumerateSessions returns zero on failure, and an empty array is returned instead
            // of throwing, so callers searching the result see no sessions at all.
            if (WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, ref ppSessionInfo, out count) == 0)
            {
                return new WTS_SESSION_INFO[0];
            }

            var sessions = new WTS_SESSION_INFO[count];

            try
            {
                // The native result is a contiguous array of structs, so the pointer advances by
                // the marshalled struct size each step; entry 2, for example, starts at base + 2 *
                // itemSize.
                var currentOffset = ppSessionInfo;
                var itemSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

                for (int i = 0; i < count; i++)
                {
                    sessions[i] = (WTS_SESSION_INFO)Marshal.PtrToStructure(currentOffset, typeof(WTS_SESSION_INFO));
                    currentOffset += itemSize;
                }
            }
            finally
            {
                // Freeing in finally releases the native buffer even when marshalling throws;
                // PtrToStructure has already copied each station name into a managed string.
                WTSFreeMemory(ppSessionInfo);
            }

            return sessions;
        }

        #region structs/enums
        //https://msdn.microsoft.com/en-us/library/windows/desktop/ee621005(v=vs.85).aspx
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit,
        }

        /// <summary>
        /// CharSet.Auto matches the Auto entry point declared for WTSEnumerateSessions, so the
        /// station-name pointer is read with the same character width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WTS_SESSION_INFO
        {
            public int SessionID;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }
        #endregion structs/enums
    }
}
