/*
 * Converts a JSON Web Key object to and from a typed in-memory form. The constructor parses the
 * key id, algorithm, base64url key bytes, ext flag, key_ops list and kty. Save writes these back
 * into a new JObject. Operations are held as a flag set, and GetOperationNames turns that set back
 * into JSON names for Save.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace TalroNix.OnePassword {
	public sealed class JwkRam {
		public byte[] Key;
		public string Id;
		public string Algorithm;
		public JwkOperations Operations;
		public JwkTypes KeyType;
		public bool Ext;

		public JwkRam(JObject json) {
			Id = Json.GetString(json, "kid");
			Algorithm = Json.GetString(json, "alg");
			Key = Json.GetString(json, "k").ToBytesFromBase64UrlEncoded();
			// Ext is true only when the helper returns true; any other result leaves it false.
			Ext = Json.GetBool(json, "ext") == true;
			Operations = JwkOperations.None;
			// Unrecognized operation names are skipped, and a repeated name just sets the same
			// flag again, so ["decrypt","encrypt","encrypt"] becomes Encrypt | Decrypt.
			foreach (var op in Json.GetArray<JToken>(json, "key_ops").Select(t => t.ToString())) {
				switch (op) {
					case "sign": Operations |= JwkOperations.Sign; break;
					case "verify": Operations |= JwkOperations.Verify; break;
					case "encrypt": Operations |= JwkOperations.Encrypt; break;
					case "decrypt": Operations |= JwkOperations.Decrypt; break;
					case "wrapKey": Operations |= JwkOperations.WrapKey; break;
					case "unwrapKey": Operations |= JwkOperations.UnwrapKey; break;
					case "deriveKey": Operations |= JwkOperations.DeriveKey; break;
					case "deriveBits": Operations |= JwkOperations.DeriveBits; break;
				}
			}
			switch (Json.GetString(json, "kty")) {
				case "oct": KeyType = JwkTypes.Oct; break;
				case "EC": KeyType = JwkTypes.Ec; break;
				case "RSA": KeyType = JwkTypes.Rsa; break;
				// Any other kty value, for example "OKP", maps to Unknown.
				default: KeyType = JwkTypes.Unknown; break;
			}
		}

		public JObject Save() {
			JObject json = new JObject {
				["kid"] = Id ?? "",
				["alg"] = Algorithm ?? "",
				["k"] = Key.ToBase64UrlEncoded() ?? "",
				["ext"] = true,
				["key_ops"] = new JArray(GetOperationNames()),
			};
			// Unknown has no case here, so such a key is saved with no kty member at all.
			switch (KeyType) {
				case JwkTypes.Oct: json["kty"] = "oct"; break;
				case JwkTypes.Ec: json["kty"] = "EC"; break;
				case JwkTypes.Rsa: json["kty"] = "RSA"; break;
			}
			return json;
		}

		/// <summary>
		/// Names are yielded in a fixed order rather than the order they were read, so the example
		/// above is saved as ["encrypt","decrypt"].
		/// </summary>
		private IEnumerable<string> GetOperationNames() {
			if (Operations.HasFlag(JwkOperations.Sign))
				yield return "sign";
			if (Operations.HasFlag(JwkOperations.Verify))
				yield return "verify";
			if (Operations.HasFlag(JwkOperations.Encrypt))
				yield return "encrypt";
			if (Operations.HasFlag(JwkOperations.Decrypt))
				yield return "decrypt";
			if (Operations.HasFlag(JwkOperations.WrapKey))
				yield return "wrapKey";
			if (Operations.HasFlag(JwkOperations.UnwrapKey))
				yield return "unwrapKey";
			if (Operations.HasFlag(JwkOperations.DeriveKey))
				yield return "deriveKey";
			if (Operations.HasFlag(JwkOperations.DeriveBits))
				yield return "deriveBits";
		}
	}
}
