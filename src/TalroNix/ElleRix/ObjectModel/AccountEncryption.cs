/*
 * Holds private keys by keyset uuid, fills them in Load, and uses them to unwrap symmetric keys
 * encrypted to one of them. Load derives the symmetric key of a master-password ("mp") keyset from
 * the credentials. It unwraps every other keyset through keys that are already loaded, and it
 * repeats passes until one adds nothing.
 */
namespace TalroNix.ElleRix.ObjectModel {
	using System;
	using System.Collections.Generic;
	using Microsoft.Extensions.Logging;
	using TalroNix.ElleRix.Core.LocalDatabase;
	using Newtonsoft.Json.Linq;

	public sealed class AccountEncryption {
		private readonly ILogger Logger;

		public int KeyCount => this.PrivateKeyByUuid.Count;
		private readonly Dictionary<string, PrivateKey> PrivateKeyByUuid = new Dictionary<string, PrivateKey>();

		public AccountEncryption(ILogger logger) {
			this.Logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		public SymmetricKey DecryptSymmetricKey(Jwe encryptedSymmetricKey) {
			// An unknown kid logs a warning and yields null, which Load treats as a keyset it
			// cannot yet unlock in this pass.
			if (!this.PrivateKeyByUuid.TryGetValue(encryptedSymmetricKey.Kid, out PrivateKey privateKey)) {
				this.Logger.LogWarning("Unknown keyset {kid}.", encryptedSymmetricKey.Kid);
				return null;
			}
			return SymmetricKey.FromJson(encryptedSymmetricKey.ToJObject(privateKey), true);
		}

		public void Load(IEnumerable<KeysetRow> keysetRows, string email, string password, SecretKey secretKey) {
			int loads;
			// Passes repeat because a row may be wrapped by a key from a later row. For example,
			// with B (wrapped by A) then A ("mp"), pass one loads A, pass two loads B, and pass
			// three loads none and stops.
			do {
				// iterate keyset until all keyset are loaded (typically loaded in one pass)
				loads = 0;
				foreach (KeysetRow row in keysetRows) {
					if (this.PrivateKeyByUuid.ContainsKey(row.Uuid)) {
						continue;
					}
					Jwe encSymKey = new Jwe(row.EncSymKey);
					SymmetricKey symmKey;
					if (encSymKey.Kid == "mp") {
						symmKey = SymmetricKey.Create(
							encSymKey.Alg,
							encSymKey.Kid,
							encSymKey.Enc,
							encSymKey.P2S,
							encSymKey.P2C,
							email,
							password,
							secretKey
						);
						JObject aJSON = symmKey.DecryptToJson(encSymKey);
						symmKey = SymmetricKey.FromJson(aJSON, true);
					} else {
						symmKey = this.DecryptSymmetricKey(encSymKey);
					}
					if (symmKey == null) {
						// invalid email, password or secretKey
						continue;
					}
					PrivateKey privKey = PrivateKey.FromJson(new Jwe(row.EncPriKey).ToJObject(symmKey));
					if (privKey == null) {
						continue;
					}
					this.PrivateKeyByUuid[row.Uuid] = privKey;
					loads++;
				}
			} while (loads > 0);
		}

	}
}
