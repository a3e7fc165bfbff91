/*
 * Encrypts and decrypts browser payloads with AES-CBC and a truncated HMAC-SHA256. The encrypted
 * form is a JSON object holding the algorithm name, a base64url IV, the ciphertext, an empty adata
 * and the tag. Both keys are fixed at construction, and SaveState writes them out as base64.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	class SmaBrowserApiEncryption : IBrowserApiEncryption
	{
		public const string AuthSmaHmac256 = "auth-sma-hmac256";
		public const string AeadCbcHmac256 = "aead-cbchmac-256";

		public string AuthenticationMethod => AuthSmaHmac256;
		public string EncryptionAlgorithm => AeadCbcHmac256;

		private readonly byte[] EncryptionKey;
		private readonly byte[] ValidationKey;

		public SmaBrowserApiEncryption(byte[] encryptionKey, byte[] validationKey, string connectionName)
		{
			EncryptionKey = encryptionKey ?? throw new ArgumentNullException(nameof(encryptionKey));
			ValidationKey = validationKey ?? throw new ArgumentNullException(nameof(validationKey));
		}

		public JObject Encrypt(JObject payload)
		{
			using (Aes aesManaged = Aes.Create())
			{
				aesManaged.Padding = PaddingMode.PKCS7;
				aesManaged.Mode = CipherMode.CBC;

				// A fresh 16-byte IV per message matches the AES block size. With PKCS7, a 20-byte
				// payload becomes 32 bytes of ciphertext.
				byte[] iv = Cryptography.GenerateRandom(16);

				using (ICryptoTransform encryptor = aesManaged.CreateEncryptor(EncryptionKey, iv))
				{
					byte[] payloadBytes = payload.ToString(Formatting.None).ToBytesFromUtf8();
					byte[] dataBytes = encryptor.TransformFinalBlock(payloadBytes, 0, payloadBytes.Length);

					string adata = ""; // unused
					string ivData = iv.ToBase64UrlEncoded();
					string data = dataBytes.ToBase64UrlEncoded();

					// The tag covers the encoded strings, not the raw bytes, and keeps only the
					// first 12 bytes, which encode to 16 base64url characters. Decrypt must
					// rebuild exactly this concatenation.
					byte[] validationBytes = (ivData + data + adata).ToBytesFromUtf8();
					byte[] hmacBytes = Cryptography.HmacSha256(ValidationKey, validationBytes).Take(12).ToArray();

					return new JObject
					{
						["alg"] = AeadCbcHmac256,
						["iv"] = ivData,
						["data"] = data,
						["adata"] = adata,
						["hmac"] = hmacBytes.ToBase64UrlEncoded()
					};
				}
			}
		}

		public JObject Decrypt(JObject payload)
		{
			// Any other algorithm name, including a missing one, returns null before the keys are
			// used.
			string alg = Json.GetString(payload, "alg", null);
			if (alg != AeadCbcHmac256)
			{
				The.Console.Error($"bad alg");
				return null;
			}

			string ivData = Json.GetString(payload, "iv", null);
			byte[] iv = ivData.ToBytesFromBase64UrlEncoded();

			string data = Json.GetString(payload, "data", null);
			byte[] dataBytes = data.ToBytesFromBase64UrlEncoded();

			string adata = Json.GetString(payload, "adata", null);

			byte[] hmacBytes = Json.GetString(payload, "hmac", null).ToBytesFromBase64UrlEncoded();

			byte[] validationBytes = (ivData + data + adata).ToBytesFromUtf8();

			byte[] messageHmac = Cryptography.HmacSha256(ValidationKey, validationBytes).Take(12).ToArray();
			// The HMAC is checked before anything is decrypted; a mismatch returns null, which the
			// router treats as no payload.
			if (!messageHmac.Compare(hmacBytes))
			{
				The.Console.Warning("-> bad hmac");
				return null;
			}

			using (Aes aesManaged = Aes.Create())
			{
				aesManaged.Padding = PaddingMode.PKCS7;
				aesManaged.Mode = CipherMode.CBC;

				using (ICryptoTransform decryptor = aesManaged.CreateDecryptor(EncryptionKey, iv))
				{
					byte[] payloadBytes = decryptor.TransformFinalBlock(dataBytes, 0, dataBytes.Length);

					payload = Json.TryParse(payloadBytes);
					// A null here means the decrypted text didn't parse as a JSON object, so the
					// router sees no payload.
					if (payload == null)
					{
						The.Console.Warning("-> no payload decrypted");
						return null;
					}

					return payload;
				}
			}
		}

		public void SaveState(JObject state)
		{
			state["encryptionKey"] = EncryptionKey.ToBase64();
			state["validationKey"] = ValidationKey.ToBase64();
		}
	}
}
