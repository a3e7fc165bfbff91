/*
 * An IEncryptAndDecrypt whose every operation returns null, so callers such as Jwe.ToJObject end
 * up parsing null.
 */
using TalroNix.OnePassword.Framework;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	internal sealed class NoEncryptionAndDecryption : IEncryptAndDecrypt
	{
		public string DecryptToString(Jwe jwe) => null;
		public byte[] DecryptToBytes(Jwe jwe) => null;
		public JObject Encrypt(string input) => null;
	}
}
