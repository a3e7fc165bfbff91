/*
 * Wraps iphlpapi.dll's GetExtendedTcpTable with the enums and row layouts needed to read the TCP
 * connection table together with the owning process id of each connection.
 */
using System;
using System.Runtime.InteropServices;

namespace TalroNix.OnePassword
{
	internal static class Iphlpapi
	{
		private const string DllName = "iphlpapi.dll";

		public enum TCP_TABLE_CLASS : int
		{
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

		public enum MIB_TCP_STATE : int
		{
			CLOSED = 1,
			LISTEN = 2,
			SYN_SENT = 3,
			SYN_RCVD = 4,
			ESTAB = 5,
			FIN_WAIT1 = 6,
			FIN_WAIT2 = 7,
			CLOSE_WAIT = 8,
			CLOSING = 9,
			LAST_ACK = 10,
			TIME_WAIT = 11,
			DELETE_TCB = 12
		}

		public struct MIB_TCPROW_OWNER_PID
		{
			public uint state;
			public uint localAddr;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public byte[] localPort;
			public uint remoteAddr;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public byte[] remotePort;
			public int ProcessId;

			/// <summary>
			/// Port bytes arrive in network (big-endian) order; swapping the first two before
			/// BitConverter on a little-endian machine gives the host value, e.g. bytes 0x1F, 0x90
			/// become 0x1F90 = 8080.
			/// </summary>
			public ushort GetLocalPort()
			{
				return BitConverter.ToUInt16(new byte[] { localPort[1], localPort[0] }, 0);
			}

			/// <summary>
			/// Casts the raw state number, so 2 reads as LISTEN and 5 as ESTAB.
			/// </summary>
			public MIB_TCP_STATE State { get { return (MIB_TCP_STATE)state; } }
		}

		public struct MIB_TCPTABLE_OWNER_PID
		{
			public uint dwNumEntries;
			/// <summary>
			/// SizeConst = 1 marshals only the first row; further rows lie after it in the same
			/// native buffer, dwNumEntries of them in total.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
			public MIB_TCPROW_OWNER_PID[] table;
		}

		/// <summary>
		/// Called with too small a buffer, it writes the needed size into dwOutBufLen; ipVersion
		/// takes an address family such as 2 for IPv4.
		/// </summary>
		[DllImport(Iphlpapi.DllName, SetLastError = true)]
		public static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, uint reserved = 0);
	}
}
