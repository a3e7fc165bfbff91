/*
 * Defines JSON Web Key operation flags, one bit each so all eight fit in a byte, and the key type
 * kinds.
 */
using System;

namespace TalroNix.OnePassword
{
	[Flags]
	public enum JwkOperations : byte
	{
		None = 0,
		Sign = 1 << 0,
		Verify = 1 << 1,
		Encrypt = 1 << 2,
		Decrypt = 1 << 3,
		WrapKey = 1 << 4,
		UnwrapKey = 1 << 5,
		DeriveKey = 1 << 6,
		DeriveBits = 1 << 7,
	}

	public enum JwkTypes : int
	{
		Unknown = 0,
		Oct,
		Ec,
		Rsa,
	}
}
