/*
 * Gives subclasses AES in CBC mode with a padding mode chosen by the caller. Each call creates and
 * disposes its own Aes instance and transform, so no cipher state is shared between calls.
 */
using System;
using System.Security.Cryptography;

namespace TalroNix.OnePassword
{
	internal abstract class AesKeyBase
	{
		protected static byte[] AesDecrypt(PaddingMode paddingMode, byte[] keyMaterial, byte[] initializationVector, byte[] encryptedData, int encryptedDataOffset, int encryptedDataLength)
		{
			using (Aes symmetricKey = AesCreate(paddingMode))
			{
				// Decryption failures of the two caught kinds are logged and returned as null, so
				// callers must check the result. AesEncrypt below lets its exceptions propagate.
				try
				{
					using (var decryptor = symmetricKey.CreateDecryptor(keyMaterial, initializationVector))
					{
						return decryptor.TransformFinalBlock(encryptedData, encryptedDataOffset, encryptedDataLength);
					}
				}
				catch (CryptographicException ex)
				{
					The.Console.Error(ex.ToString());
					return null;
				}
				catch (Exception ex) when (ex.HResult == unchecked((int)0x80070017))
				{
					The.Console.Error(ex.ToString());
					return null;
				}
			}
		}

		protected static byte[] AesEncrypt(PaddingMode paddingMode, byte[] keyMaterial, byte[] initializationVector, byte[] data)
		{
			using (Aes symmetricKey = AesCreate(paddingMode))
			{
				using (var encryptor = symmetricKey.CreateEncryptor(keyMaterial, initializationVector))
				{
					// The whole buffer is transformed in one call. With PaddingMode.None, its
					// length must be a multiple of the 16-byte AES block.
					return encryptor.TransformFinalBlock(data, 0, data.Length);
				}
			}
		}

		private static Aes AesCreate(PaddingMode paddingMode)
		{
			Aes symmetricKey = Aes.Create();
			symmetricKey.Mode = CipherMode.CBC;
			symmetricKey.Padding = paddingMode;
			return symmetricKey;
		}
	}
}
