/*
 * Parses, formats and compares secret keys made of a version, an id and a key body, and derives
 * bytes from them to mix into other key material. Parsing normalizes its input, so the dashed text
 * from ToString parses back to an equal key.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TalroNix.OnePassword
{
	internal sealed class SecretKey
	{
		private SecretKey(string version, string id, string key)
		{
			this.Version = version;
			this.Id = id;
			this.Key = key;
			this.KeyBuffer = Key.ToBytesFromUtf8();
			this.VersionBuffer = Version.ToBytesFromUtf8();
			this.IdBuffer = Id.ToBytesFromUtf8();
		}

		public string Version { get; }

		public string Id { get; }

		public string Key { get; }

		public byte[] KeyBuffer { get; }
		public byte[] VersionBuffer { get; }
		public byte[] IdBuffer { get; }

		public string Preview
		{
			get
			{
				return string.Format("{0}-{1}-*****", Version, Id);
			}
		}

		/// <summary>
		/// The allowed set leaves out 0, 1, I, O and U. Any other character, including dashes and
		/// spaces, is dropped during parsing.
		/// </summary>
		private static char[] AllowedKeyCharacters = "23456789ABCDEFGHJKLMNPQRSTVWXYZ".ToArray();

		/// <summary>
		/// Accepts version A2 with 25 key characters or A3 with 26, each with a six-character id,
		/// so the cleaned input must be 33 or 34 characters long.
		/// </summary>
		public static SecretKey TryParse(string s) => TryParse(s, "A2", 6, 25) ?? TryParse(s, "A3", 6, 26);

		public static SecretKey TryParse(string s, string expectedVersion, int idLength, int keyLength, char[] allowedCharacters = null)
		{
			if (s == null)
			{
				return null;
			}
			// Filtering keeps the uppercase character, so lowercase input is
			// accepted.
			s = new string(s.
				Select(c => new { c, uc = Char.ToUpperInvariant(c) }).
				Where(a => (allowedCharacters ?? AllowedKeyCharacters).Contains(a.uc)).
				Select(a => a.uc).
				ToArray());
			if (s.Length != expectedVersion.Length + idLength + keyLength)
			{
				return null;
			}
			var version = s.Substring(0, expectedVersion.Length);
			if (version != expectedVersion)
			{
				return null;
			}
			return new SecretKey(version, s.Substring(expectedVersion.Length, idLength), s.Substring(expectedVersion.Length + idLength, keyLength));
		}

		/// <summary>
		/// XORs the bytes in place with HKDF output, seeded by the key body, salted with the id and
		/// using the version as info. The caller's array is changed.
		/// </summary>
		public void Combine(byte[] bytes)
		{
			var combination = Cryptography.HkdfSha256(KeyBuffer, VersionBuffer, IdBuffer, bytes.Length);
			for (int i = 0; i < bytes.Length; ++i)
			{
				bytes[i] ^= combination[i];
			}
		}

		public override string ToString()
		{
			var sb = new StringBuilder(Version);
			sb.Append('-');
			sb.Append(Id);
			sb.Append('-');
			// Groups the key body as six characters and then fives: a 26-character body prints as
			// 6-5-5-5-5, a 25-character one as 6-5-5-5-4.
			int nextBreak = 6;
			var chars = Key;
			for (int i = 0; i < chars.Length; ++i)
			{
				var c = chars[i];
				if (nextBreak == 0)
				{
					sb.Append('-');
					nextBreak = 5;
				}
				--nextBreak;
				sb.Append(c);
			}
			return sb.ToString();
		}

		public override bool Equals(object obj)
		{
			var sk = obj as SecretKey;
			if (sk == null)
			{
				return false;
			}
			return this.Version == sk.Version && this.Id == sk.Id && this.Key == sk.Key;
		}

		public override int GetHashCode()
		{
			return this.Version.GetHashCode() ^ this.Id.GetHashCode() ^ this.Key.GetHashCode();
		}
	}
}
