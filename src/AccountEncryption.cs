/*
 * Unlocks and uses the account's key hierarchy: password-derived keys open keysets, keysets yield
 * RSA private keys, and those private keys open the AES-GCM symmetric keys. AccountEncryption.Load
 * walks the keyset rows repeatedly. For each row it turns the encrypted symmetric key into a
 * SymmetricKey, through SymmetricKey.Create for kid "mp" or otherwise through an already
 * registered private key, and then decrypts the row's private key with it. The registered
 * PrivateKey objects are the shared state, so DecryptSymmetricKey and EncryptSymmetricKey only
 * succeed after Load has registered a key.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace TalroNix.OnePassword
{
	//
	// AccountEncryption class
	//

	sealed class AccountEncryption
	{
		/// <summary>
		/// Keyed by keyset row Uuid, not by the key's own kid; DecryptSymmetricKey looks a JWE's
		/// Kid up here, so a keyset opens only if its Kid names the Uuid of a keyset already
		/// loaded.
		/// </summary>
		readonly Dictionary<string, PrivateKey> PrivateKeyByUuid = new Dictionary<string, PrivateKey>();
		public int KeyCount => PrivateKeyByUuid.Count;

		/// <summary>
		/// Returns null when no registered key matches the Kid; FromJson also returns null for a
		/// null JObject or one lacking kid, alg or k.
		/// </summary>
		public SymmetricKey DecryptSymmetricKey(Jwe encryptedSymmetricKey)
		{
			if (!PrivateKeyByUuid.TryGetValue(encryptedSymmetricKey.Kid, out var privateKey))
			{
				return null;
			}

			var bytes = privateKey.DecryptToBytes(encryptedSymmetricKey);
			return SymmetricKey.FromJson(Json.TryParse(bytes));
		}

		/// <summary>
		/// Wraps the key's compact UTF-8 JSON with whichever private key the dictionary enumerates
		/// first; before Load has registered any key this returns null.
		/// </summary>
		public string EncryptSymmetricKey(SymmetricKey keyToEncrypt)
		{
			if (PrivateKeyByUuid.Values.FirstOrDefault() is PrivateKey privateKey)
			{
				return privateKey.EncryptToString(keyToEncrypt.ToJson().ToString(Formatting.None).ToBytesFromUtf8());
			}

			return null;
		}

		/// <summary>
		/// Example: rows [B, A], where A opens with the password and B's Kid is A's Uuid. Pass one
		/// skips B and registers A, pass two registers B, and pass three adds nothing and ends.
		/// Each Uuid is registered at most once, so there is at most one more pass than there are
		/// rows. Rows that never decrypt are left out silently, so check KeyCount afterwards.
		/// </summary>
		public void Load(IEnumerable<KeysetRow> keysetRows, string email, string password, SecretKey secretKey)
		{
			// This loop does many iterations because some keysets may require AES, whose key may, in turn, be encrypted using another keyset
			var iterations = 0;

			do
			{
				// Counts keys registered in this pass, not passes; it is reset so the loop stops
				// after a pass that makes no progress.
				iterations = 0;

				foreach (var keysetRow in keysetRows)
				{
					if (PrivateKeyByUuid.ContainsKey(keysetRow.Uuid))
					{
						// Already added
						continue;
					}

					// Encrypted symmetric key
					var encSymKey = new Jwe(keysetRow.EncSymKey);

					// Symmetric key
					SymmetricKey symKey;

					if (encSymKey.Kid == "mp")
					{
						// Create gives the derived key the JWE's Kid "mp", which is what lets
						// DecryptToJson below accept this same JWE, since DecryptToBytes checks
						// that Kid against the key's Id.
						symKey = SymmetricKey.Create(encSymKey, email, password, secretKey);

						if (symKey != null)
						{
							symKey = SymmetricKey.FromJson(symKey.DecryptToJson(encSymKey));
						}
					}
					else
					{
						symKey = DecryptSymmetricKey(encSymKey);
					}

					// Unable to decrypt the symmetric key
					if (symKey is null)
					{
						// A keyset whose opening key isn't registered yet is retried on the next
						// pass if this pass registered another key.
						continue;
					}

					// Decrypt the private key using the symmetric key
					var privKeyJson = symKey.DecryptToBytes(new Jwe(keysetRow.EncPriKey));

					// Only RSA JWKs with a non-empty kid are accepted; anything else leaves the
					// row unregistered for this pass.
					if (PrivateKey.TryCreate(Json.TryParse(privKeyJson)) is PrivateKey privateKey)
					{
						// Register the new private key, and re-process the remaining keysets
						PrivateKeyByUuid[keysetRow.Uuid] = privateKey;
						iterations++;
					}
				}
			} while (iterations > 0);
		}
	}

	//
	// PrivateKey class
	//

	sealed class PrivateKey
	{
		readonly string Id, Algorithm;
		readonly RSAParameters RSAParameters;
		readonly RSAEncryptionPadding Padding;

		/// <summary>
		/// kty must be "RSA" and kid non-empty, else null; the CRT parameters come from base64url
		/// members. A CryptographicException while building the key is logged and yields null,
		/// while other exceptions propagate.
		/// </summary>
		public static PrivateKey TryCreate(JObject json)
		{
			if (json.GetString("kty") != "RSA")
			{
				return null;
			}

			var id = json.GetString("kid");

			if (string.IsNullOrEmpty(id))
			{
				return null;
			}

			try
			{
				return new PrivateKey(id, json.GetString("alg"), new RSAParameters
				{
					D = json["d"].ToBytesFromBase64UrlEncoded(),
					DP = json["dp"].ToBytesFromBase64UrlEncoded(),
					DQ = json["dq"].ToBytesFromBase64UrlEncoded(),
					Exponent = json["e"].ToBytesFromBase64UrlEncoded(),
					InverseQ = json["qi"].ToBytesFromBase64UrlEncoded(),
					Modulus = json["n"].ToBytesFromBase64UrlEncoded(),
					P = json["p"].ToBytesFromBase64UrlEncoded(),
					Q = json["q"].ToBytesFromBase64UrlEncoded()
				});
			}
			catch (CryptographicException exception)
			{
				The.Console.Error($"failed to create private key\n{exception}");
				return null;
			}
		}

		private PrivateKey(string id, string algorithm, RSAParameters rsaParameters)
		{
			Id = id;
			Algorithm = algorithm;
			RSAParameters = rsaParameters;

			// Maps the JWK alg to OAEP padding, e.g. "RSA-OAEP-256" selects OaepSHA256; an
			// unrecognised or missing alg reaches default and uses OaepSHA1, the same as
			// "RSA-OAEP".
			switch (algorithm)
			{
				case "RSA-OAEP-256":
					Padding = RSAEncryptionPadding.OaepSHA256;
					break;

				case "RSA-OAEP-384":
					Padding = RSAEncryptionPadding.OaepSHA384;
					break;

				case "RSA-OAEP-512":
					Padding = RSAEncryptionPadding.OaepSHA512;
					break;

				case "RSA-OAEP":
				case "RSA-OAEP-1":
				default:
					Padding = RSAEncryptionPadding.OaepSHA1;
					break;
			}
		}

		/// <summary>
		/// Builds a fresh RSACng from the stored parameters on each call; the callers dispose it,
		/// so no RSA handle outlives a single operation.
		/// </summary>
		private RSA CreateRsaKey()
		{
			var rsaKey = new RSACng();
			rsaKey.ImportParameters(RSAParameters);
			return rsaKey;
		}

		/// <summary>
		/// Accepts only JWEs marked "b5+jwk+json", addressed to this key's Id and carrying data,
		/// and returns null on any mismatch. A CryptographicException is logged and becomes null;
		/// any other exception is logged and rethrown.
		/// </summary>
		public byte[] DecryptToBytes(Jwe jwe)
		{
			if (jwe == null)
			{
				throw new ArgumentNullException(nameof(jwe));
			}

			if (jwe.Cty != "b5+jwk+json")
			{
				// Corrupted
				return null;
			}

			if (Id != jwe.Kid)
			{
				// Wrong private key
				return null;
			}

			if (jwe.Data == null)
			{
				// Missing data
				return null;
			}

			try
			{
				using (var key = CreateRsaKey())
				{
					return key.Decrypt(jwe.Data, Padding);
				}
			}
			catch (CryptographicException exception)
			{
				The.Console.Error($"Padding {Padding}, Algorithm {Algorithm}.\n{exception}");
				return null;
			}
			catch (Exception exception)
			{
				The.Console.Error($"Padding {Padding}, Algorithm {Algorithm}.\n{exception}");
				throw;
			}
		}

		public string EncryptToString(byte[] bytes)
		{
			try
			{
				byte[] encryptedBytes;

				using (var key = CreateRsaKey())
				{
					encryptedBytes = key.Encrypt(bytes, Padding);
				}

				// The output JWE has enc "A256GCM", no IV, a zero iteration count and no salt, and
				// its Kid is this key's Id, so DecryptToBytes on the same key accepts it.
				return Jwe.CreateJson(Algorithm, "A256GCM", Id, "b5+jwk+json", null, encryptedBytes, 0, null).ToString(Formatting.None);
			}
			catch (CryptographicException exception)
			{
				The.Console.Error($"Padding {Padding}, Algorithm {Algorithm}.\n{exception}");
				return null;
			}
			catch (Exception exception)
			{
				The.Console.Error($"Padding {Padding}, Algorithm {Algorithm}.\n{exception}");
				throw;
			}
		}
	}

	//
	// SymmetricKey class
	//

	sealed class SymmetricKey
	{
		/// <summary>
		/// Sizes in bytes: a 32-byte (256-bit) AES key, a 12-byte GCM nonce and a 16-byte
		/// authentication tag.
		/// </summary>
		public const int KeySize = 32;
		public const int NonceSize = 12;
		public const int TagSize = 16;
		public const int BlockSize = 16;

		/// <summary>
		/// Set only by Create's object initializer, which is why these are not readonly; keys built
		/// from JSON keep the defaults, and EncryptRaw writes these values into every JWE it
		/// produces.
		/// </summary>
		int DerivationIterationCount = 0;
		string DerivationAlgorithm = null;
		byte[] DerivationSaltData = null;

		readonly string Algorithm;
		readonly AuthenticatedAes Key;

		public string Id { get; }
		public byte[] KeyMaterial { get; }

		//
		// Constructors
		//

		public SymmetricKey(string id, string algorithm, byte[] keyMaterial)
		{
			Id = id;
			Algorithm = algorithm;
			KeyMaterial = keyMaterial;

			Key = new AuthenticatedAes(KeyMaterial);
		}

		/// <summary>
		/// Passing requireKid as false lets a JWK without kid through with a null Id, but alg and a
		/// base64url k are still required.
		/// </summary>
		public static SymmetricKey FromJson(JObject json, bool requireKid = true)
		{
			if (json is null)
			{
				return null;
			}

			var id = (string)json["kid"];

			if (requireKid && id is null)
			{
				return null;
			}

			var algorithm = (string)json["alg"];

			if (algorithm is null)
			{
				return null;
			}

			var keyMaterial = json["k"].ToBytesFromBase64UrlEncoded();

			if (keyMaterial == null)
			{
				return null;
			}

			return new SymmetricKey(id, algorithm, keyMaterial);
		}

		/// <summary>
		/// Returns null unless the JWE has Kid and Enc, a password is given and Alg is one of the
		/// two handled derivations. The PBKDF2 result over P2C iterations goes to secretKey.Combine
		/// when a secret key is present and then becomes the key material.
		/// </summary>
		public static SymmetricKey Create(Jwe jwe, string email, string password, SecretKey secretKey)
		{
			if (jwe.Kid is null || jwe.Enc is null || password is null)
			{
				return null;
			}

			var saltData = jwe.P2S;

			switch (jwe.Alg)
			{
				case "PBES2-HS256":
					// The PBKDF2 input becomes the email, trimmed and lower-cased, then ':' and
					// the HashPassword result; the salt stays P2S.
					password = $"{email.Trim().ToLowerInvariant()}:{Cryptography.HashPassword(password)}";
					break;

				case "PBES2g-HS256":
					// The password stays as given; the salt becomes a 32-byte HKDF-SHA256 output
					// built from P2S, the algorithm name and the email.
					saltData = Cryptography.HkdfSha256(jwe.P2S, jwe.Alg.ToBytesFromUtf8(), email.ToBytesFromUtf8(), KeySize).ToArray();
					break;

				default:
					return null;
			}

			var decryptionKeyData = The.AppHost.Pbkdf2Hmac256(password, saltData, (int)jwe.P2C);

			if (secretKey != null)
			{
				secretKey.Combine(decryptionKeyData);
			}

			// The original P2S is stored, not the HKDF-expanded salt, so a JWE written by
			// EncryptRaw lets the same derivation be repeated from the password.
			return new SymmetricKey(jwe.Kid, jwe.Enc, decryptionKeyData)
			{
				DerivationAlgorithm = jwe.Alg,
				DerivationSaltData = jwe.P2S,
				DerivationIterationCount = (int)jwe.P2C
			};
		}

		//
		// Conversions
		//

		public JObject ToJson() => new JObject
		{
			["kid"] = Id,
			["alg"] = Algorithm,
			["k"] = KeyMaterial.ToBase64UrlEncoded(),
			["ext"] = true,
			["key_ops"] = new JArray("encrypt", "decrypt"),
			["kty"] = "oct"
		};

		//
		// Encryption methods
		//

		public byte[] EncryptBytes(byte[] data, byte[] iv) => Key.EncryptAndAuthenticate(data, iv);
		public JObject Encrypt(string input) => EncryptRaw(input);
		public JObject Encrypt(JObject input) => EncryptRaw(input.ToString(Formatting.None));

		/// <summary>
		/// Returns null for a null JWE, a content type other than "b5+jwk+json", an Enc other than
		/// "A256GCM" or a Kid other than this key's Id. The two listed HResults are logged and give
		/// null; other exceptions propagate.
		/// </summary>
		public byte[] DecryptToBytes(Jwe jwe)
		{
			if (jwe == null)
			{
				return null;
			}

			if (jwe.Cty != "b5+jwk+json")
			{
				// corrupted
				return null;
			}

			if (jwe.Enc != "A256GCM")
			{
				// wrong algorithm
				return null;
			}

			if (jwe.Kid != Id)
			{
				// wrong key
				return null;
			}

			try
			{
				return DecryptToBytes(jwe.Data, jwe.Iv);
			}
			catch (Exception exception) when (exception.HResult == unchecked((int)0x80070017) || exception.HResult == unchecked((int)0x80070057))
			{
				The.Console.Error(exception.ToString());
				return null;
			}
		}

		/// <summary>
		/// Expects the GCM tag appended to the ciphertext: from 48 input bytes, the first 32 are
		/// ciphertext and the last 16 are the tag. Input of 16 bytes or fewer, or a nonce that
		/// isn't exactly 12 bytes, returns null without decrypting.
		/// </summary>
		public byte[] DecryptToBytes(byte[] encryptedData, byte[] nonce)
		{
			try
			{
				if (nonce == null || nonce.Length != NonceSize)
				{
					// Invalid or missing nonce
					return null;
				}

				if (encryptedData == null || encryptedData.Length <= TagSize)
				{
					// Invalid or missing encrypted data
					return null;
				}

				var position = new BytesPosition(encryptedData);
				encryptedData = position.ReadBytes(encryptedData.Length - TagSize);
				var tag = position.ReadBytes(TagSize);
				return Key.DecryptAndAuthenticate(encryptedData, nonce, tag);
			}
			catch (Exception exception) when (exception.HResult == unchecked((int)0x80070017) || exception.HResult == unchecked((int)0x80070057))
			{
				The.Console.Error(exception.ToString());
				return null;
			}
		}

		public JObject DecryptToJson(Jwe jwe) => Json.TryParse(DecryptToBytes(jwe));

		//
		// Helpers
		//

		JObject EncryptRaw(string input)
		{
			// A fresh random nonce on every call; it travels in the JWE so that decryption can use
			// it.
			var nonce = Cryptography.GenerateRandom(NonceSize);
			var encryptedData = EncryptBytes(input.ToBytesFromUtf8(), nonce);

			// A key derived from a password carries its algorithm, salt and iteration count, so
			// the output can be opened with that password again; other keys leave them out.
			return Jwe.CreateJson(DerivationAlgorithm, Algorithm, Id, "b5+jwk+json", nonce, encryptedData, DerivationIterationCount, DerivationSaltData);
		}
	}
}
