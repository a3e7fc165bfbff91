/*
 * Wraps application key data under a key derived from a password with a random salt and iteration
 * count, and stores it as bytes: uint iterations, int salt length, salt, int data length,
 * encrypted data. Create derives the key and encrypts, FromBytes reads the layout back, and
 * ToKeyAsync derives the key again and decrypts, optionally through SgxMasterKeyRequest. The hash
 * code comes from the serialized bytes.
 */
using System;
using System.Threading.Tasks;
using TalroNix.OnePassword.Framework;
using static TalroNix.OnePassword.Framework.Singleton<TalroNix.OnePassword.Framework.Config>;
using Microsoft.Extensions.Logging;

namespace TalroNix.OnePassword.ObjectModel
{
	public class AppKeyData
	{
		private int HashCode;
		private uint Iterations;
		private byte[] Salt;
		private byte[] EncryptedKeyData;

		public enum CreateErrorCodes
		{
			Success = 0,
			PasswordIsCommon = 1,
		}

		public static Func<string, int, byte[], byte[], Task<byte[]>> SgxMasterKeyRequest;

		public static AppKeyData Create(string password, out CreateErrorCodes error, bool acceptAnyPassword = false)
		{
			error = CreateErrorCodes.Success;
			// A new random application key is made; the error code is always Success here.
			return Create(password, OpvKey.CreateApplicationKeyData());
		}

		public static string NormalizePassword(string password)
		{
			if(password == null) return null;
			
			//other device breaks when white space is present
			password = password.Trim();

			try
			{
				password = The.AppHost.Normalize(password);
			}
			catch(DllNotFoundException ex){
				The.Logger.LogError(ex, "");
			} //dll not loaded yet
			return password;
		}

		public static AppKeyData Create(string password, byte[] applicationKeyData)
		{
			var data = new AppKeyData();
			// Random.Next's upper bound is exclusive, so the count is 1000 to 9999.
			data.Iterations = (uint) new Random().Next(1000, 10000);
			data.Salt = OpvKey.CreateSalt();
			var derivedKey = OpvKey.CreateFromMasterPassword(NormalizePassword(password), data.Salt, data.Iterations);
			data.EncryptedKeyData = derivedKey.ToOpdata01(applicationKeyData);
			// Hashing the serialized form gives the same value FromBytes computes for these bytes.
			data.HashCode = GetKeyDataHash(data.ToBytes());
			return data;
		}

		public static int GetKeyDataHash(byte[] bytes) => bytes.ToHex()?.GetHashCode() ?? 0;

		public static AppKeyData FromBytes(byte[] bytes)
		{
			if (bytes == null) return null;

			var reader = new BytesPosition(bytes);
			var appKeyData = new AppKeyData();
			appKeyData.Iterations = reader.ReadUint();
			appKeyData.Salt = reader.ReadBytes(reader.ReadInt());
			appKeyData.EncryptedKeyData = reader.ReadBytes(reader.ReadInt());
			appKeyData.HashCode = GetKeyDataHash(bytes);
			return appKeyData;
		}

		public byte[] ToBytes()
		{
			// 8 covers the 4-byte iteration count and the 4-byte salt length; 4 covers the data
			// length.
			var writer = new BytesPosition(8 + Salt.Length + 4 + EncryptedKeyData.Length);
			writer.WriteUint(Iterations);
			writer.WriteInt(Salt.Length);
			writer.Write(Salt);
			writer.WriteInt(EncryptedKeyData.Length);
			writer.Write(EncryptedKeyData);
			return writer.Bytes;
		}

		public async Task<OpvKey> ToKeyAsync(string password)
		{
			password = NormalizePassword(password);
			byte[] keyData;
			// The SGX callback is used only when it is set and the config enables it.
			if(SgxMasterKeyRequest !=null && One.UseSgx == true)
			{
				keyData = await SgxMasterKeyRequest(password, (int)Iterations, Salt, EncryptedKeyData);
			}
			else
			{
				var derivedKey = OpvKey.CreateFromMasterPassword(password, Salt, Iterations);
				keyData = derivedKey.GetOpdata01(EncryptedKeyData);
			}
			return OpvKey.CreateFromBytes(keyData);
		}

		public override int GetHashCode() => HashCode;
	}
}
