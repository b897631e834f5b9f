using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Agent
{
    /// <summary>
    /// The Windows terminal sessions the service works with: which sessions are logged on, which
    /// one is at the console, which one holds the process at the other end of a local connection,
    /// and starting a program as the user of a session.
    /// </summary>
    internal static class ClientIdResolver
    {
        /// <summary>
        /// WTSActive: a user is logged on and attached. A disconnected session still has a user but
        /// a different state, so it is not listed.
        /// </summary>
        private const int WtsActive = 0;
        private const int AfInet = 2;
        /// <summary>
        /// TCP_TABLE_OWNER_PID_ALL: listeners and connections alike, each row carrying its owning
        /// process id.
        /// </summary>
        private const int TcpTableOwnerPidAll = 5;
        /// <summary>
        /// GetExtendedTcpTable returns this when the buffer is too small, and writes the size it
        /// needs into the size argument.
        /// </summary>
        private const uint ErrorInsufficientBuffer = 122;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const uint MaximumAllowed = 0x02000000;
        private const uint CreateNewConsole = 0x00000010;
        private const uint CreateUnicodeEnvironment = 0x00000400;
        private const uint CreateNoWindow = 0x08000000;
        private const int StartfUseShowWindow = 0x00000001;
        private const short SwHide = 0;
        private const short SwShow = 5;

        /// <summary>
        /// The ids of the sessions with a user logged on.
        /// </summary>
        public static List<int> a()
        {
            // Current server handle, reserved 0 and version 1 are the values the API requires. On
            // failure nothing was allocated, so there is nothing to free.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr sessionInfo, out int count))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), nameof(WTSEnumerateSessions));
            }
            var sessions = new List<int>();
            try
            {
                // The array stride is the marshalled size, padding included. With 64-bit pointers
                // the int, pointer, int layout takes 24 bytes, not 12.
                int size = Marshal.SizeOf(typeof(WtsSessionInfo));
                for (int i = 0; i < count; i++)
                {
                    var session = Marshal.PtrToStructure<WtsSessionInfo>(sessionInfo + i * size);
                    if (session.State == WtsActive)
                    {
                        sessions.Add(session.SessionId);
                    }
                }
            }
            finally
            {
                // Freed even when marshalling a row throws.
                WTSFreeMemory(sessionInfo);
            }
            return sessions;
        }

        /// <summary>
        /// The session attached to the console; -1 when none is.
        /// </summary>
        public static int A()
        {
            // The API returns 0xFFFFFFFF when no session is attached, which the cast turns into
            // -1.
            return (int)WTSGetActiveConsoleSessionId();
        }

        /// <summary>
        /// The session of the local process whose TCP connection has the given client port; -1 when
        /// no local process owns that port.
        /// </summary>
        public static int A(int clientPort)
        {
            int size = 0;
            IntPtr table = IntPtr.Zero;
            try
            {
                uint result;
                // The first call has no buffer, so it reports the size it needs. The loop repeats
                // because connections can open between calls and outgrow the new buffer.
                // FreeHGlobal of IntPtr.Zero does nothing. AF_INET limits the search to IPv4
                // connections.
                while ((result = GetExtendedTcpTable(table, ref size, false, AfInet, TcpTableOwnerPidAll, 0)) == ErrorInsufficientBuffer)
                {
                    Marshal.FreeHGlobal(table);
                    table = Marshal.AllocHGlobal(size);
                }
                if (result != 0)
                {
                    // This API returns its error code directly rather than through the last error.
                    throw new Win32Exception((int)result, nameof(GetExtendedTcpTable));
                }
                // The table starts with a 32-bit row count, and the rows follow right after it.
                int count = Marshal.ReadInt32(table);
                int rowSize = Marshal.SizeOf(typeof(TcpRowOwnerPid));
                for (int i = 0; i < count; i++)
                {
                    var row = Marshal.PtrToStructure<TcpRowOwnerPid>(table + sizeof(int) + i * rowSize);
                    // The port sits in network byte order in the low 16 bits. Port 8080 (0x1F90)
                    // reads as 0x901F, and swapping the two bytes gives 0x1F90 back.
                    int localPort = (int)(((row.LocalPort & 0xFF) << 8) | ((row.LocalPort >> 8) & 0xFF));
                    // On a loopback connection only the client's row has the client port as its
                    // local port; the server's row has it as the remote port. The first match
                    // whose session can be read wins. A failed session lookup moves on to the next
                    // row.
                    if (localPort == clientPort && ProcessIdToSessionId(row.OwningPid, out uint sessionId))
                    {
                        return (int)sessionId;
                    }
                }
                // This is also the result when every matching row's session lookup failed.
                return -1;
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }

        /// <summary>
        /// Starts the program as the user logged on to the session, with that user's environment.
        /// Returns false when the session has no user; other failures throw.
        /// </summary>
        public static bool A(int sessionId, string applicationPath, bool visible, string arguments, string workingDirectory, bool inheritEnvironment)
        {
            IntPtr userToken = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            IntPtr environment = IntPtr.Zero;
            var processInformation = new ProcessInformation();
            try
            {
                // Only works from a LocalSystem service. Any failure here returns false, not just
                // a session without a user.
                if (!WTSQueryUserToken((uint)sessionId, out userToken))
                {
                    return false;
                }
                // CreateProcessAsUser takes only a primary token, and the queried token is not
                // one.
                if (!DuplicateTokenEx(userToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), nameof(DuplicateTokenEx));
                }
                // Built from the user's profile. When the flag is set, the service's own
                // environment is merged in. The block is Unicode, hence CreateUnicodeEnvironment
                // below.
                if (!CreateEnvironmentBlock(out environment, primaryToken, inheritEnvironment))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), nameof(CreateEnvironmentBlock));
                }
                // Without a desktop the child would get the service's non-interactive desktop
                // instead of the user's.
                var startupInfo = new StartupInfo
                {
                    cb = Marshal.SizeOf(typeof(StartupInfo)),
                    lpDesktop = "winsta0\\default",
                    dwFlags = StartfUseShowWindow,
                    wShowWindow = visible ? SwShow : SwHide
                };
                // Quotes keep spaces in the path from splitting the command line. The arguments
                // are appended exactly as given.
                string commandLine = "\"" + applicationPath + "\"" + (string.IsNullOrEmpty(arguments) ? string.Empty : " " + arguments);
                // A new console and no window exclude each other, so the choice follows visible.
                uint creationFlags = CreateUnicodeEnvironment | (visible ? CreateNewConsole : CreateNoWindow);
                // No handles of this service are inherited by the child.
                if (!CreateProcessAsUser(primaryToken, applicationPath, commandLine, IntPtr.Zero, IntPtr.Zero, false, creationFlags,
                        environment, workingDirectory, ref startupInfo, out processInformation))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), nameof(CreateProcessAsUser));
                }
                // The process is not waited for. Closing its handles below does not end it.
                return true;
            }
            finally
            {
                // Each resource is released only if it was obtained, so every early return or
                // throw above leaves nothing open.
                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }
                CloseIfOpen(processInformation.hThread);
                CloseIfOpen(processInformation.hProcess);
                CloseIfOpen(primaryToken);
                CloseIfOpen(userToken);
            }
        }

        /// <summary>
        /// Deletes the folder if it exists, with its content when recursive is set.
        /// </summary>
        public static void A(string folderPath, bool recursive)
        {
            if (Directory.Exists(folderPath))
            {
                // A folder that is not empty throws IOException when recursive is false.
                Directory.Delete(folderPath, recursive);
            }
        }

        private static void CloseIfOpen(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Field order and types must match WTS_SESSION_INFOW, or the stride and fields read wrong.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WtsSessionInfo
        {
            public int SessionId;
            public IntPtr WinStationName;
            public int State;
        }

        /// <summary>
        /// Six 32-bit fields with no padding, 24 bytes per row, matching MIB_TCPROW_OWNER_PID.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TcpRowOwnerPid
        {
            public uint State;
            public uint LocalAddr;
            public uint LocalPort;
            public uint RemoteAddr;
            public uint RemotePort;
            public uint OwningPid;
        }

        /// <summary>
        /// Unicode so the string fields marshal as wide strings for CreateProcessAsUserW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes, int impersonationLevel, int tokenType, out IntPtr phNewToken);

        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref StartupInfo lpStartupInfo, out ProcessInformation lpProcessInformation);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);
    }
}
