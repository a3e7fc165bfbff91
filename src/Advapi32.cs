/*
 * Declares advapi32.dll entry points for opening a process token and for reading and freeing
 * stored Windows credentials.
 */
using System;
using System.Runtime.InteropServices;

namespace TalroNix.OnePassword
{
	internal static class Advapi32
	{
		private const string DllName = "advapi32.dll";

		/// <summary>
		/// The token handle returned on success is a kernel handle, released with
		/// Kernel32.CloseHandle.
		/// </summary>
		[System.Runtime.InteropServices.DllImport(DllName, SetLastError = true)]
		public static extern bool OpenProcessToken(IntPtr processHandle, UInt32 desiredAccess, out IntPtr tokenHandle);

		/// <summary>
		/// Binds to the wide-character CredReadW export; on success credentialPtr points to an
		/// unmanaged buffer that must be released with CredFree.
		/// </summary>
		[DllImport(Advapi32.DllName, EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CredRead(
			string target,
			CredentialType credType,
			int reservedFlag,
			out IntPtr credentialPtr
		);

		[DllImport(Advapi32.DllName, SetLastError = true)]
		public static extern bool CredFree([In] IntPtr cred);
	}
}
