/*
 * Finds which processes own TCP connections on a local port, and resolves a process ID to its
 * executable path. EnumerateProcessIdByTcpPort copies the system TCP table into unmanaged memory
 * and yields matching owner IDs lazily, so the buffer lives until enumeration ends or is disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace TalroNix.OnePassword.WinApi
{
    public static class ProcessExtensions
    {
        public static IEnumerable<int> EnumerateProcessIdByTcpPort(int port)
        {
            var bufferSize = 0;

            // Sizing call: with no buffer it writes the required byte count into bufferSize, and
            // its result is ignored.
            Iphlpapi.GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, 2, Iphlpapi.TCP_TABLE_CLASS.OWNER_PID_ALL, 0u);

            var buffer = Marshal.AllocHGlobal(bufferSize);

            try
            {
                // A nonzero status yields nothing, and finally still frees the buffer.
                if (Iphlpapi.GetExtendedTcpTable(buffer, ref bufferSize, true, 2, Iphlpapi.TCP_TABLE_CLASS.OWNER_PID_ALL, 0u) != 0u)
                    yield break;

                var tab = (Iphlpapi.MIB_TCPTABLE_OWNER_PID) Marshal.PtrToStructure(buffer, typeof(Iphlpapi.MIB_TCPTABLE_OWNER_PID));
                // Rows begin right after the entry count field.
                var rowPtr = (IntPtr) buffer + Marshal.SizeOf(tab.dwNumEntries);

                for (var i = 0; i < tab.dwNumEntries; i++)
                {
                    var tcpRow = (Iphlpapi.MIB_TCPROW_OWNER_PID) Marshal.PtrToStructure(
                        rowPtr,
                        typeof(Iphlpapi.MIB_TCPROW_OWNER_PID));

                    if (tcpRow.GetLocalPort() == port)
                        yield return tcpRow.ProcessId;

                    // Advances one row; several matching rows yield the same ID repeatedly.
                    rowPtr = (IntPtr) rowPtr + Marshal.SizeOf(tcpRow);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static string GetProcessFileName(int processId)
        {
            var capacity = 1024;
            var processHandle = Kernel32.OpenProcess(Kernel32.ProcessAccessFlags.QueryLimitedInformation, false, processId);

            if (processHandle != IntPtr.Zero)
            {
                try
                {
                    var buffer = new StringBuilder(capacity);

                    if (Kernel32.QueryFullProcessImageName(processHandle, 0, buffer, ref capacity))
                    {
                        // On success capacity holds the characters written, so the string is cut
                        // to the path length; failures return null.
                        return buffer.ToString(0, capacity);
                    }
                }
                finally
                {
                    Kernel32.CloseHandle(processHandle);
                }
            }

            return null;
        }
    }
}
