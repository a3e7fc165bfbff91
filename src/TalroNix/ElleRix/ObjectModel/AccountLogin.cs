/*
 * Holds a secret key and a password, and the extension pair turns them into an opdata01-encrypted
 * JSON blob and back. Encrypt throws on null arguments. TryDecrypt returns null for a null
 * argument, for data that does not decrypt to an object, and for a field that is missing or
 * unparsable.
 */
namespace TalroNix.ElleRix.ObjectModel {
	using System;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;

	public sealed class AccountLogin {

		public string Password { get; }
		public SecretKey SecretKey { get; }

		public AccountLogin(SecretKey secretKey, string password) {
			this.SecretKey = secretKey ?? throw new ArgumentNullException(nameof(secretKey));
			this.Password = password ?? throw new ArgumentNullException(nameof(password));
		}

	}

	public static class AccountLoginExtensions {

		public static AccountEncryptedLogin Encrypt(this AccountLogin login, OpvKey key) {
			if (login == null) {
				throw new ArgumentNullException(nameof(login));
			}
			if (key == null) {
				throw new ArgumentNullException(nameof(key));
			}
			// The field names "accountKey" and "password" must match what TryDecrypt reads, and
			// the JSON is written compact, without whitespace.
			JObject json = new JObject {
				["accountKey"] = login.SecretKey.ToString(),
				["password"] = login.Password
			};
			return new AccountEncryptedLogin(key.ToOpdata01(json.ToString(Formatting.None)));
		}

		public static AccountLogin TryDecrypt(this AccountEncryptedLogin encryptedLogin, OpvKey key) {
			if (encryptedLogin == null) {
				return null;
			}
			if (key == null) {
				return null;
			}
			if (!(key.GetJsonFromOpdata01(encryptedLogin.Bytes) is JObject opdata)) {
				return null;
			}
			SecretKey secretKey = SecretKey.TryParse(Json.GetString(opdata, "accountKey"));
			if (secretKey == null) {
				return null;
			}
			string password = Json.GetString(opdata, "password");
			// Only a null password is rejected, so an empty one still builds a login.
			if (password == null) {
				return null;
			}
			return new AccountLogin(secretKey, password);
		}

	}

}
