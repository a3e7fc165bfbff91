/*
 * Contract for encrypting and decrypting browser API JSON payloads, naming its authentication
 * method and algorithm, and saving state as JSON.
 */
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.Browsers {
	public interface IBrowserApiEncryption {
		string AuthenticationMethod { get; }
		string EncryptionAlgorithm { get; }
		JObject Encrypt( JObject payload );
		JObject Decrypt( JObject encryptedPayload );
		void SaveState( JObject state );
	}
}
