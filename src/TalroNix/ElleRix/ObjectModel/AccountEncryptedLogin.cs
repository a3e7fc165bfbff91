/*
 * Wraps the non-null bytes of an encrypted login and converts them to and from Base64. TryCreate
 * returns null rather than throwing when the string yields no bytes.
 */
namespace TalroNix.ElleRix.ObjectModel {
	using TalroNix.ElleRix.Framework;

	public sealed class AccountEncryptedLogin {

		public byte[] Bytes { get; }

		public AccountEncryptedLogin(byte[] bytes) {
			this.Bytes = bytes ?? throw new System.ArgumentNullException(nameof(bytes));
		}

		public string ToBase64() => Base64Extensions.ToBase64(this.Bytes);

		public static AccountEncryptedLogin TryCreate(string base64) {
			byte[] bytes = Base64Extensions.ToBytesFromBase64(base64);
			return (bytes != null) ? new AccountEncryptedLogin(bytes) : null;
		}

	}

}
