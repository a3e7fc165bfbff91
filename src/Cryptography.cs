/*
 * Stateless cryptographic helpers: random bytes, an HMAC-SHA256 extract-then-expand key
 * derivation, and hash and HMAC wrappers. All the wrappers go through one private method that can
 * append a second buffer before hashing. HashPassword and ToSha1String encode their digests as
 * Base64 URL-encoded text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace TalroNix.OnePassword
{
	internal static class Cryptography
	{
		public static byte[] GenerateRandom(int length)
		{
			var result = new byte[length];
			using (var csp = RandomNumberGenerator.Create())
			{
				csp.GetBytes(result);
			}

			return result;
		}

		/// <summary>
		/// First HMACs the seed with the salt as key to get a pseudorandom key. It then expands
		/// that key in 32-byte blocks, each an HMAC over the previous block, the info and a
		/// counter. For 40 output bytes: ceil(40/32) = 2 blocks, or 64 bytes, cut to 40. A null
		/// salt yields null, and a null info counts as empty.
		/// </summary>
		public static List<byte> HkdfSha256(byte[] seed, byte[] info, byte[] salt, int outputSize)
		{
			if (salt == null)
			{
				return null;
			}

			byte[] saltedSeed;
			using (var hmac = new HMACSHA256(salt))
			{
				saltedSeed = hmac.ComputeHash(seed);
			}

			int numOfIterations = (int)Math.Ceiling((double)outputSize / saltedSeed.Length);
			List<byte> hmacOutput = new List<byte>();
			byte[] lastHash = new byte[0];
			byte[] nr = new byte[1];
			for (int i = 0; i < numOfIterations; i++)
			{
				List<byte> msg = new List<byte>();
				msg.AddRange(lastHash);
				if (info != null)
				{
					msg.AddRange(info);
				}
				// The counter starts at 1, so the first block hashes only info followed by the
				// byte 1.
				nr[0] = (byte)(i + 1);
				msg.AddRange(nr);
				using (var hmac = new HMACSHA256(saltedSeed))
				{
					byte[] hash = hmac.ComputeHash(msg.ToArray());
					hmacOutput.AddRange(hash);
					lastHash = hash;
				}
			}

			return hmacOutput.GetRange(0, outputSize);
		}

		public static string HashPassword(string password)
		{
			return password.ToBytesFromUtf8().Sha256().ToBase64UrlEncoded();
		}

		public static string ToSha1String(this string text)
		{
			if (text == null)
			{
				return null;
			}

			return text.ToBytesFromUtf8().Sha1().ToBase64UrlEncoded();
		}

		public static byte[] Md5(this byte[] bytes, byte[] otherbytes = null) => Hash(bytes, otherbytes, () => MD5.Create());
		public static byte[] Sha1(this byte[] bytes, byte[] otherbytes = null) => Hash(bytes, otherbytes, () => SHA1.Create());
		public static byte[] Sha256(this byte[] bytes, byte[] otherbytes = null) => Hash(bytes, otherbytes, () => SHA256.Create());
		public static byte[] Sha512(this byte[] bytes, byte[] otherbytes = null) => Hash(bytes, otherbytes, () => SHA512.Create());

		public static byte[] HmacMd5(byte[] key, byte[] bytes, byte[] otherbytes = null) => Hash(bytes, otherbytes, () => new HMACMD5(key.ToArray()));
		public static byte[] HmacSha1(byte[] key, byte[] bytes, byte[] otherbytes = null) => Hash(bytes, otherbytes, () => new HMACSHA1(key.ToArray()));
		public static byte[] HmacSha256(byte[] key, byte[] bytes, byte[] otherbytes = null) => Hash(bytes, otherbytes, () => new HMACSHA256(key.ToArray()));
		public static byte[] HmacSha384(byte[] key, byte[] bytes, byte[] otherbytes = null) => Hash(bytes, otherbytes, () => new HMACSHA384(key.ToArray()));
		public static byte[] HmacSha512(byte[] key, byte[] bytes, byte[] otherbytes = null) => Hash(bytes, otherbytes, () => new HMACSHA512(key.ToArray()));

		/// <summary>
		/// Returns null for null input. When otherBytes is given it is appended, so Sha256(a, b)
		/// hashes a followed by b. Each algorithm instance is disposed after a single use.
		/// </summary>
		private static byte[] Hash(byte[] bytes, byte[] otherBytes, Func<HashAlgorithm> createAlgorithm)
		{
			if (createAlgorithm == null)
			{
				throw new ArgumentNullException("createAlgorithm");
			}
			if (bytes == null)
			{
				return null;
			}

			using (var algorithm = createAlgorithm())
			{
				if (otherBytes != null)
				{
					bytes = bytes.Concat(otherBytes).ToArray();
				}
				return algorithm.ComputeHash(bytes);
			}
		}
	}
}
