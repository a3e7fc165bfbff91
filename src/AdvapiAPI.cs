/*
 * Defines a managed layout of the Windows CREDENTIAL record, the credential type codes, and a
 * second set of advapi32 imports for writing, reading, freeing and deleting credentials; this
 * CredRead takes the type as a plain int rather than CredentialType.
 */
using System;
using System.Runtime.InteropServices;

namespace TalroNix.OnePassword
{
	public struct CREDENTIAL
	{
		public int Flags;
		public int Type;
		public string TargetName;
		public string Comment;
		public UInt64 LastWritten;
		public int CredentialBlobSize;
		/// <summary>
		/// Only a pointer is held here; the secret bytes live in unmanaged memory of
		/// CredentialBlobSize bytes.
		/// </summary>
		public IntPtr CredentialBlob;
		public int Persist;
		public int AttributeCount;
		public IntPtr Attributes;
		public string TargetAlias;
		public string UserName;
	}

	public enum CredentialType
	{
		Generic = 1,
		DomainPassword = 2,
		DomainCertificate = 3,
		DomainVisiblePassword = 4,
		GenericCertificate = 5,
		DomainExtended = 6,
		Maximum = 7,              // Maximum supported cred type
		/// <summary>
		/// Sits 1000 above Maximum, so its value is 1007.
		/// </summary>
		MaximumEx = (Maximum + 1000),
	}

	internal static class Api
	{
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CredWrite(ref CREDENTIAL credential, UInt32 flags);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CredRead(string targetName, int type, int flags, out IntPtr credential);

		/// <summary>
		/// CredFree returns nothing to check, so last-error capture is switched off for it.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = false)]
		public static extern void CredFree(IntPtr buffer);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CredDelete(string TargetName, int Type, int Flags);
	}
}
