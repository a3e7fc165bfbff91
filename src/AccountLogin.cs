/*
 * Pairs a secret key with a password and converts the pair to and from an encrypted login. Encrypt
 * serializes both values as compact JSON and passes that to the key's opdata01 encoder. TryDecrypt
 * reverses the process and returns null at the first missing or invalid piece rather than
 * throwing.
 */
using System;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal sealed class AccountLogin
	{
		public AccountLogin(SecretKey secretKey, string password)
		{
			this.SecretKey = secretKey ?? throw new ArgumentNullException(nameof(secretKey));
			this.Password = password ?? throw new ArgumentNullException(nameof(password));
		}

		public string Password { get; }

		public SecretKey SecretKey { get; }
	}

	internal static class AccountLoginExtensions
	{
		public static AccountEncryptedLogin Encrypt(this AccountLogin login, OpvKey key)
		{
			if (login == null)
			{
				throw new ArgumentNullException(nameof(login));
			}
			if (key == null)
			{
				throw new ArgumentNullException(nameof(key));
			}
			// The secret key is stored in its dashed display form. SecretKey.TryParse in
			// TryDecrypt strips the dashes again, so the value round-trips.
			var json = new JObject
			{
				["accountKey"] = login.SecretKey.ToString(),
				["password"] = login.Password
			};
			var opdata01bytes = key.ToOpdata01(json.ToString(Newtonsoft.Json.Formatting.None));
			return new AccountEncryptedLogin(opdata01bytes);
		}

		public static AccountLogin TryDecrypt(this AccountEncryptedLogin encryptedLogin, OpvKey key)
		{
			if (encryptedLogin == null)
			{
				return null;
			}
			if (key == null)
			{
				return null;
			}
			var json = key.GetJsonFromOpdata01(encryptedLogin.Bytes);
			if (json == null)
			{
				return null;
			}
			// A missing accountKey and one matching neither accepted format both end here as null.
			var secretKey = SecretKey.TryParse(json.GetString("accountKey"));
			if (secretKey == null)
			{
				return null;
			}
			var password = json.GetString("password");
			if (password == null)
			{
				return null;
			}
			return new AccountLogin(secretKey, password);
		}
	}
}
