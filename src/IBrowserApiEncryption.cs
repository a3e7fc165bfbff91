/*
 * Describes an encryption layer that turns JSON payloads into encrypted JSON objects and back,
 * names its authentication method and algorithm, and saves state.
 */
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal interface IBrowserApiEncryption
	{
		string AuthenticationMethod { get; }
		string EncryptionAlgorithm { get; }

		JObject Encrypt(JObject payload);
		JObject Decrypt(JObject encryptedPayload);
		void SaveState(JObject state);
	}
}
