/*
 * Wraps the opaque bytes of an encrypted account login and converts them to and from Base64.
 * TryCreate returns null instead of throwing when decoding yields no bytes.
 */
using System;

namespace TalroNix.OnePassword
{
	internal sealed class AccountEncryptedLogin
	{
		public AccountEncryptedLogin(byte[] bytes)
		{
			this.Bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
		}

		public byte[] Bytes { get; }

		public string ToBase64()
		{
			return this.Bytes.ToBase64();
		}

		public static AccountEncryptedLogin TryCreate(string base64)
		{
			var bytes = base64.ToBytesFromBase64();
			if (bytes == null)
			{
				return null;
			}
			return new AccountEncryptedLogin(bytes);
		}
	}
}
