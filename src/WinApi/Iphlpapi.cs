using System;
using System.Runtime.InteropServices;

namespace TalroNix.OnePassword.WinApi {
    static class Iphlpapi {
        const string DllName = "iphlpapi.dll";

        /// <summary>
        /// Call with a zero-length buffer first to learn the required size in dwOutBufLen, then
        /// allocate and call again. ipVersion 2 (AF_INET) gives rows shaped like
        /// MIB_TCPROW_OWNER_PID.
        /// </summary>
        [DllImport(DllName, SetLastError=true)]
        public static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, uint reserved=0);

        /// <summary>
        /// Member order gives the native values 0 to 8, so OWNER_PID_ALL is 5. Do not reorder.
        /// </summary>
        public enum TCP_TABLE_CLASS: int {
            BASIC_LISTENER,
            BASIC_CONNECTIONS,
            BASIC_ALL,
            OWNER_PID_LISTENER,
            OWNER_PID_CONNECTIONS,
            OWNER_PID_ALL,
            OWNER_MODULE_LISTENER,
            OWNER_MODULE_CONNECTIONS,
            OWNER_MODULE_ALL
        }

        // The MIB_TCPROW_OWNER_PID structure is used by the GetExtendedTcpTable function to store information about a TCP over IPv4 connection for the TCP_TABLE_OWNER_PID_ALL class.
        //
        // typedef struct _MIB_TCPROW_OWNER_PID {
        //   DWORD      dwState;
        //   DWORD      dwLocalAddr;
        //   DWORD      dwLocalPort;
        //   DWORD      dwRemoteAddr;
        //   DWORD      dwRemotePort;
        //   DWORD      dwOwningPid;
        // } MIB_TCPROW_OWNER_PID, *PMIB_TCPROW_OWNER_PID;
        //
        // Members
        //
        // dwState
        //     A DWORD value that specifies the state of the connection.
        //
        //     This member can be one of the following values.
        // Return code/value                      Description
        // MIB_TCP_STATE_CLOSED 1                 closed
        // MIB_TCP_STATE_LISTEN 2                 listening for an incoming connection
        // MIB_TCP_STATE_SYN_SENT 3               attempting to establish a connection
        // MIB_TCP_STATE_SYN_RCVD 4               first SYN packet received and sent
        // MIB_TCP_STATE_ESTAB 5                  connection has been established
        // MIB_TCP_STATE_FIN_WAIT1 6              first set of FIN packets sent
        // MIB_TCP_STATE_FIN_WAIT2 7              acknowledgement received
        // MIB_TCP_STATE_CLOSE_WAIT 8             waiting for connection termination request from local user
        // MIB_TCP_STATE_CLOSING 9                waiting for connection termination request acknowledgment from remote endpoint
        // MIB_TCP_STATE_LAST_ACK 10              entire set of FIN packets sent
        // MIB_TCP_STATE_TIME_WAIT 11             wait for enough time to elapse to ensure remote system received acknowledgment of connection termination request and to allow old packets to expire in the system
        // MIB_TCP_STATE_DELETE_TCB 12            TCB deletion requested
        //
        // dwLocalAddr
        //     A DWORD value that specifies the local IPv4 address for this TCP connection. A value of zero for this member indicates that the TCP provider is listening on all interfaces.
        //
        // dwLocalPort
        //     A DWORD value that specifies the local port number for this TCP connection. Port numbers are in network order. Remote port numbers for closed connections are indeterminate.
        //
        // dwRemoteAddr
        //     A DWORD value that specifies the remote IPv4 address for this TCP connection. Remote IP addresses are indeterminate for listening TCP ports.
        //
        // dwRemotePort
        //     A DWORD value that specifies the remote port number for this TCP connection. Remote port numbers are indeterminate for listening TCP ports. Port numbers are in network byte order.
        //
        // dwOwningPid
        //     A DWORD value that specifies the identifier of the process that owns the port. This association of a TCP port to a process ID is initially made when the port is in a listening state. It remains for all states of the connection until the TCP connection is deleted.
        //
        // The MIB_TCPROW_OWNER_PID structure uses process ID instead of module ID for compatibility reasons.

        public enum MIB_TCP_STATE: int {
            /// <summary>
            /// Starts at 1 to match the native CLOSED value. The rest follow in order up to
            /// DELETE_TCB, which is 12.
            /// </summary>
            CLOSED= 1,
            LISTEN,
            SYN_SENT,
            SYN_RCVD,
            ESTAB,
            FIN_WAIT1,
            FIN_WAIT2,
            CLOSE_WAIT,
            CLOSING,
            LAST_ACK,
            TIME_WAIT,
            DELETE_TCB
        }

        /// <summary>
        /// Six 32-bit fields make a 24-byte row. Ports are read as 4-byte arrays so their byte
        /// order can be swapped.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPROW_OWNER_PID {
            public uint state;
            public uint localAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] localPort;
            public uint remoteAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] remotePort;
            public int ProcessId;

            /// <summary>
            /// The port is in network order in the first two bytes. {0x1F, 0x90} becomes 0x1F90,
            /// which is 8080.
            /// </summary>
            public ushort GetLocalPort() // reverse
                => BitConverter.ToUInt16(new byte[2] { localPort[1], localPort[0] }, 0);

            public MIB_TCP_STATE State
                => (MIB_TCP_STATE)state;
        };

        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPTABLE_OWNER_PID {
            public uint dwNumEntries;
            /// <summary>
            /// SizeConst 1 only maps the first row. Further rows follow in the buffer in 24-byte
            /// steps after dwNumEntries.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType=UnmanagedType.Struct)]
            public MIB_TCPROW_OWNER_PID[] table;
        }
   }
}
