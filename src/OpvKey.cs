using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword {
	/// <summary>
	///		A key used to decrypt and verify opdata01 data.
	/// </summary>
	internal sealed class OpvKey : AesKeyBase {
		/// <summary>
		///		AES is a block cipher that requires exact padding and uses PKCS #7 (RFC 5652) <see cref="PaddingMode"/> by default. opdata uses NoPadding instead and adds a reversible 1-16 byte prefix instead.
		/// </summary>
		const PaddingMode Padding = PaddingMode.None;
		readonly byte[] EncryptionKey;

		/// <summary>
		///		The HMAC key. HMAC is a keyed-hash message authentication code. opdata uses it to test for modification in ciphertext data.
		/// </summary>
		public readonly byte[] ValidationKey;

		/// <summary>
		/// Built from the eight characters of "opdata01", the first character in the lowest byte,
		/// so it equals the first eight bytes as read by ReadUlong.
		/// </summary>
		const ulong Opdata01Signature = (ulong)(byte)'o' | (ulong)(byte)'p' << 8 | (ulong)(byte)'d' << 16 | (ulong)(byte)'a' << 24 | (ulong)(byte)'t' << 32 | (ulong)(byte)'a' << 40 | (ulong)(byte)'0' << 48 | (ulong)(byte)'1' << 56;

		public byte[] DecryptToBytes(Jwe jwe) => jwe?.Data?.Length > 0 ? GetOpdata01(jwe.Data) : null;

		/// <summary>
		/// The text encrypted with this key as the app key: opdata01 in a JWE whose kid is "ak".
		/// </summary>
		public Jwe EncryptAsWithAppKey(string text) => new Jwe(Jwe.CreateJson(null, null, "ak", null, null, ToOpdata01(text), 0, null));

		public static OpvKey CreateFromMasterPassword(string password, byte[] salt, uint iterations) {
			if (password == null) {
				throw new ArgumentNullException(nameof(password));
			}

			if (salt == null) {
				throw new ArgumentNullException(nameof(salt));
			}

			if (iterations == 0) {
				throw new ArgumentException("can't have 0 iterations", nameof(iterations));
			}

			// The derived bytes are split in half by CreateFromBytes into the encryption and HMAC
			// keys.
			byte[] data = The.AppHost.Pbkdf2Hmac512(password, salt, (int)iterations);
			return CreateFromBytes(data);
		}

		/// <returns><c>null</c> if <paramref name="bytes"/> is <c>null</c>.</returns>
		public static OpvKey CreateFromBytes(byte[] bytes) {
			if (bytes == null) {
				return null;
			}

			// First half is the encryption key, second the HMAC key, e.g. 64 bytes give 32 and 32;
			// with an odd length the last byte goes unused.
			int length = bytes.Length / 2;
			var position = new BytesPosition(bytes);
			byte[] encryptionKey = position.ReadBytes(length);
			byte[] authenticationKey = position.ReadBytes(length);
			return new OpvKey(encryptionKey, authenticationKey);
		}

		public static byte[] CreateSalt() => Cryptography.GenerateRandom(16);

		/// <param name="bytes">usually from <see cref="GetData"/></param>
		/// <returns>
		///		<c>null</c> if the <paramref name="bytes"/> could not be decrypted (MAC mismatch).
		/// </returns>
		public OpvKey GetMasterKey(byte[] bytes) => GetPrimaryKey(bytes);

		/// <param name="bytes">usually from <see cref="GetData"/></param>
		/// <returns>
		///		<c>null</c> if the <paramref name="bytes"/> could not be decrypted (MAC mismatch).
		/// </returns>
		public OpvKey GetOverviewKey(byte[] bytes) => GetPrimaryKey(bytes);

		/// <param name="bytes">width of 112</param>
		/// <returns><c>null</c> if bad width or failed to authenticate</returns>
		public OpvKey GetItemKey(byte[] bytes) {
			// 112 bytes = 16 IV + 64 ciphertext + 32 HMAC.
			if (bytes == null || bytes.Length != 112) {
				return null;
			}

			var position = new BytesPosition(bytes);
			byte[] iv = position.ReadBytes(16);
			byte[] ciphertext = position.ReadBytes(64);
			byte[] authentication = position.ReadBytes(32);
			// The MAC is checked before any decryption, over IV and ciphertext only.
			byte[] dataToSign = Cryptography.HmacSha256(ValidationKey, iv, ciphertext);
			bool authenticated = authentication.Compare(dataToSign);
			if (!authenticated) {
				The.Console.Warning("Item key decryption fails to authenticate.");
				return null; // it's not this key, as far as we know
			}

			byte[] keys = AesDecrypt(PaddingMode.None, EncryptionKey, iv, ciphertext, 0, ciphertext.Length);
			return CreateFromBytes(keys);
		}

		public JObject GetJsonFromOpdata01(byte[] bytes) => Json.TryParse(GetOpdata01AsString(bytes));

		public string GetOpdata01AsString(byte[] bytes) => GetOpdata01(bytes).ToStringFromUtf8();

		/// <param name="bytes"></param>
		/// <returns><c>null</c> if the bytes are the wrong length, do not begin with correct signature, or length is invalid, or have MAC mismatch</returns>
		public byte[] GetOpdata01(byte[] bytes) {
			// 64 is the smallest valid size: 8 signature + 8 length + 16 IV + 32 HMAC.
			if (bytes == null || bytes.Length < 64) {
				return null;
			}

			var position = new BytesPosition(bytes);
			ulong signature = position.ReadUlong();
			if (signature != Opdata01Signature) {
				Debug.WriteLine("signature is not 'opdata01'");
				return null;
			}

			ulong length = position.ReadUlong();
			byte[] iv = position.ReadBytes(16);
			// Always adds at least one byte of padding, so padding runs 1 to 16: length 20 gives
			// 32 and 12 padding bytes; length 32 gives 48 and 16.
			int ciphertextLength = ((int)length / 16 + 1) * 16;
			int paddingLength = ciphertextLength - (int)length;
			byte[] ciphertext = position.ReadBytes((int)ciphertextLength);
			byte[] authentication = position.ReadBytes(32);

			// The MAC covers everything except the trailing 32 MAC bytes, header included.
			position.Reset();
			byte[] dataToSign = Cryptography.HmacSha256(ValidationKey, position.ReadBytes(bytes.Length - 32));
			bool authenticated = authentication.Compare(dataToSign);
			if (!authenticated) {
				The.Console.Warning("OPV decryption fails to authenticate.");
				return null;
			}

			byte[] raw = AesDecrypt(PaddingMode.None, EncryptionKey, iv, ciphertext, 0, ciphertext.Length);
			// The padding is a prefix, so it is cut from the front.
			return raw.GetRange(paddingLength, raw.Length - paddingLength);
		}

		public static byte[] CreateApplicationKeyData() => Cryptography.GenerateRandom(64);

		public byte[] ToOpdata01(string content) => ToOpdata01(content.ToBytesFromUtf8());

		public byte[] ToOpdata01(byte[] bytes) {
			if (bytes == null) {
				return null;
			}

			byte[] iv = Cryptography.GenerateRandom(16);
			// Same sizing as GetOpdata01; the prefix is random bytes, removed again on decryption.
			int ciphertextLength = (bytes.Length / 16 + 1) * 16;
			int paddingLength = ciphertextLength - bytes.Length;
			byte[] paddedBytes = Cryptography.GenerateRandom(paddingLength).Append(bytes);
			byte[] ciphertext = AesEncrypt(PaddingMode.None, EncryptionKey, iv, paddedBytes);
			// 16 header bytes are signature and plaintext length.
			var data = new BytesPosition(16 + iv.Length + ciphertext.Length);
			data.WriteUlong(Opdata01Signature);
			data.WriteUlong((ulong)bytes.Length);
			data.Write(iv);
			data.Write(ciphertext);
			// The HMAC over header, IV and ciphertext is appended, which is the range GetOpdata01
			// checks.
			return data.Bytes.Append(Cryptography.HmacSha256(ValidationKey, data.Bytes));
		}

		/// <returns>64 bytes</returns>
		public byte[] GetData() => EncryptionKey.Append(ValidationKey);

		/// <returns><see langword="null"/> if <paramref name="data"/> or <see cref="ValidationKey"/> is <see langword="null"/></returns>
		public string Sign(byte[] data) {
			return data != null && ValidationKey != null ? Cryptography.HmacSha256(ValidationKey, data).ToBase64() : null;
		}

		/// <returns><c>null</c> if <paramref name="bytes"/> is <c>null</c>.</returns>
		public static OpvKey CreateFromSha512(byte[] bytes) {
			if (bytes == null) {
				return null;
			}

			byte[] bytes512 = Cryptography.Sha512(bytes);
			return CreateFromBytes(bytes512);
		}

		private OpvKey(byte[] encryptionKey, byte[] authenticationKey) {
			EncryptionKey = encryptionKey ?? throw new ArgumentNullException(nameof(encryptionKey));
			ValidationKey = authenticationKey ?? throw new ArgumentNullException(nameof(authenticationKey));
		}

		/// <returns><c>null</c> if <paramref name="bytes"/> is <c>null</c>.</returns>
		OpvKey GetPrimaryKey(byte[] bytes) {
			if (bytes == null) {
				return null;
			}

			// The decrypted key data is hashed with SHA-512 and split in half; a failed decryption
			// yields null through CreateFromSha512.
			byte[] opdata01 = GetOpdata01(bytes);

			return CreateFromSha512(opdata01);
		}
	}
}
