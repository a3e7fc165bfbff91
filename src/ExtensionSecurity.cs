using System;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	/// <summary>
	/// Extension trust secret, stored as JSON encrypted with DPAPI so only the same Windows user
	/// can read it back.
	/// </summary>
	sealed class ExtensionSecurity
	{
		public byte[] Secret { get; set; }

		public byte[] ToEncryptedBytes()
		{
			JObject extensionObject = new JObject
			{
				["secret"] = Secret.ToBase64()
			};

			string extensionAsString = extensionObject.ToString(Newtonsoft.Json.Formatting.None);
			byte[] extensionAsBytes = extensionAsString.ToBytesFromUtf8();

			return ProtectedData.Protect(extensionAsBytes, null, DataProtectionScope.CurrentUser);
		}

		public static ExtensionSecurity CreateFromEncryptedBytes(byte[] encryptedBytes)
		{
			// Null or empty input yields null, as does unreadable or non-JSON content.
			if (encryptedBytes?.Length > 0)
			{
				byte[] unencryptedBytes;

				try
				{
					unencryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
				}
				catch (CryptographicException exception)
				{
					// MSDN claims these happen when data is deserialized by the wrong user or machine,
					// but those are basically a DataProtectionScope.CurrentUser duplication of state,
					// so if it happens then it seems our settings are already compromised.
					// We'll just log the error and regenerate trust with the new state.

					The.Console.Error($"{exception}");
					return null;
				}

				if (unencryptedBytes != null)
				{
					JObject extensionObject = Json.TryParse(unencryptedBytes);
					if (extensionObject != null)
					{
						return new ExtensionSecurity
						{
							Secret = Json.GetString(extensionObject, "secret", null).ToBytesFromBase64()
						};
					}
				}
			}

			return null;
		}
	}
}
