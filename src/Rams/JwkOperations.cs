/*
 * Bit flags, one bit per key operation, so a key can allow several.
 */
using System;

namespace TalroNix.OnePassword.Rams {
	[Flags]
	public enum JwkOperations: byte {
		None= 0x0,
		Sign= 0x01,
		Verify= 0x02,
		Encrypt= 0x04,
		Decrypt= 0x08,
		WrapKey= 0x10,
		UnwrapKey= 0x20,
		DeriveKey= 0x40,
		DeriveBits= 0x80,
	}
}
