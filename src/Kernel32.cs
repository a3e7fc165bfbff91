/*
 * Declares kernel32.dll imports for opening processes and reading their image names, identifying
 * named-pipe clients, walking process snapshots, reading locale data, reading uptime, and
 * attaching, freeing or allocating a console, with the access flags and PROCESSENTRY32 layout they
 * need.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace TalroNix.OnePassword
{
	internal static class Kernel32
	{
		private const string DllName = "kernel32.dll";

		[Flags]
		public enum ProcessAccessFlags : uint
		{
			All = 0x001F0FFF,
			/// <summary>
			/// Apart from All, each member is a single bit, so rights combine with | to request
			/// narrower access.
			/// </summary>
			Terminate = 0x00000001,
			CreateThread = 0x00000002,
			VirtualMemoryOperation = 0x00000008,
			VirtualMemoryRead = 0x00000010,
			VirtualMemoryWrite = 0x00000020,
			DuplicateHandle = 0x00000040,
			CreateProcess = 0x000000080,
			SetQuota = 0x00000100,
			SetInformation = 0x00000200,
			QueryInformation = 0x00000400,
			QueryLimitedInformation = 0x00001000,
			Synchronize = 0x00100000
		}

		/// <summary>
		/// CharSet.Auto marshals szExeFile as UTF-16 on Windows, matching the wide Process32First
		/// and Process32Next that their own CharSet.Auto selects.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct PROCESSENTRY32
		{
			/// <summary>
			/// Must be set to the marshaled size of this struct before Process32First, or the call
			/// fails.
			/// </summary>
			public int dwSize;
			public int cntUsage;
			public int th32ProcessID;
			public IntPtr th32DefaultHeapID;
			public int th32ModuleID;
			public int cntThreads;
			public int th32ParentProcessID;
			public int pcPriClassBase;
			public int dwFlags;
			/// <summary>
			/// Fixed 260-character buffer, the Windows MAX_PATH, so the executable name is
			/// marshaled inline.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public String szExeFile;
		}

		[DllImport(Kernel32.DllName, SetLastError = true)]
		public static extern IntPtr OpenProcess(Kernel32.ProcessAccessFlags processAccess, bool bInheritHandle, int processId);

		/// <summary>
		/// lpdwSize goes in as the buffer capacity in characters and comes back as the count
		/// written, without the terminator.
		/// </summary>
		[DllImport(Kernel32.DllName, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool QueryFullProcessImageName([In] IntPtr hProcess, [In] int dwFlags, [Out] StringBuilder lpExeName, ref int lpdwSize);

		/// <summary>
		/// Takes the server end of a pipe and reports the connected client's session id; the next
		/// import reports its process id the same way.
		/// </summary>
		[DllImport(Kernel32.DllName, SetLastError = true)]
		public static extern bool GetNamedPipeClientSessionId(IntPtr Pipe, out Int32 ClientSessionId);

		[DllImport(Kernel32.DllName, SetLastError = true)]
		public static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out Int32 ClientProcessId);

		/// <summary>
		/// Failure is signalled by INVALID_HANDLE_VALUE (-1), not IntPtr.Zero; a valid snapshot
		/// handle must be released with CloseHandle.
		/// </summary>
		[DllImport(Kernel32.DllName, SetLastError = true)]
		public static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, Int32 th32ProcessID);

		[DllImport(Kernel32.DllName, SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hObject);

		/// <summary>
		/// Walk a snapshot by calling Process32First once, then Process32Next until it returns
		/// false.
		/// </summary>
		[DllImport(Kernel32.DllName, CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool Process32First(IntPtr hSnapshot, ref Kernel32.PROCESSENTRY32 lppe);

		[DllImport(Kernel32.DllName, CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool Process32Next(IntPtr hSnapshot, ref Kernel32.PROCESSENTRY32 lppe);

		/// <summary>
		/// cchData counts characters; passing 0 returns the buffer size needed, including the
		/// terminator.
		/// </summary>
		[DllImport(Kernel32.DllName, CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int GetLocaleInfoEx(string lpLocaleName, int LCType, StringBuilder lpLCData, int cchData);

		/// <summary>
		/// Milliseconds since system start in 64 bits, so it does not wrap after about 49.7 days as
		/// the 32-bit counter does.
		/// </summary>
		[DllImport(Kernel32.DllName)]
		public static extern ulong GetTickCount64();

		/// <summary>
		/// A process id of -1 attaches to the parent's console; a process holds at most one
		/// console, so FreeConsole must come first when one is already attached.
		/// </summary>
		[DllImport(Kernel32.DllName, SetLastError = true)]
		public static extern bool AttachConsole(int dwProcessId);

		[DllImport(Kernel32.DllName, SetLastError = true)]
		public static extern bool FreeConsole();

		[DllImport(Kernel32.DllName, SetLastError = true)]
		public static extern bool AllocConsole();
	}
}
