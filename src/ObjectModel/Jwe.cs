/*
 * Holds the fields of a JSON Web Encryption object. It is parsed from a JSON string, UTF-8 bytes
 * or a JObject, and written back in compact form. Binary fields travel as base64url text.
 * Decryption is left to an IDecrypt, and its plaintext is parsed as a JSON object or array.
 */
using System.Diagnostics;
using TalroNix.OnePassword.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>Represents the JSON Web Encryption object as defined by RFC7516.</summary>
	[DebuggerDisplay("{kid}, {alg}, {enc}")]
	public sealed class Jwe
	{
		/// <summary>
		/// Built from a null JObject, so every field takes whatever the Json helpers return for a
		/// missing document.
		/// </summary>
		public static Jwe Empty { get; } = new Jwe((JObject) null);

		public string Alg { get; }
		public string Enc { get; }
		public string Kid { get; }
		public string Cty { get; }
		public byte[] Iv { get; }
		public byte[] Data { get; }
		public uint P2C { get; }
		public byte[] P2S { get; }

		public Jwe(string json) : this(Json.TryParse(json))
		{
		}

		public Jwe(byte[] bytes) : this(Json.TryParse(bytes))
		{
		}

		public Jwe(JObject json)
		{
			Alg = Json.GetString(json, "alg");
			Enc = Json.GetString(json, "enc");
			Kid = Json.GetString(json, "kid");
			Cty = Json.GetString(json, "cty");
			Iv = Json.GetString(json, "iv").ToBytesFromBase64UrlEncoded();
			Data = Json.GetString(json, "data").ToBytesFromBase64UrlEncoded();
			// An absent "p2c" becomes 0, which CreateJson then leaves out of the output.
			P2C = Json.GetUint(json, "p2c") ?? 0;
			P2S = Json.GetString(json, "p2s").ToBytesFromBase64UrlEncoded();
		}

		/// <summary>
		/// A null decryptor passes null on to the parser instead of throwing.
		/// </summary>
		public JObject ToJObject(IDecrypt decryptor) => Json.TryParse(decryptor?.DecryptToString(this));
		public JArray ToJArray(IDecrypt decryptor) => Json.TryParseArray(decryptor?.DecryptToString(this));

		public override string ToString() => CreateJson().ToString(Formatting.None);

		public JObject ToJweObject() => CreateJson();

		/// <summary>
		/// Strings and byte arrays that are empty are left out, as is a zero p2c, so an empty field
		/// does not survive a round trip.
		/// </summary>
		private JObject CreateJson()
		{
			var json = new JObject();
			Json.AddNonEmptyString(json, "alg", Alg);
			Json.AddNonEmptyString(json, "enc", Enc);
			Json.AddNonEmptyString(json, "kid", Kid);
			Json.AddNonEmptyString(json, "cty", Cty);
			AddUri("iv", Iv);
			AddUri("data", Data);
			AddUri("p2s", P2S);
			if (P2C != 0) json["p2c"] = P2C;
			return json;

			void AddUri(string name, byte[] value)
			{
				if (value != null && value.Length != 0) json[name] = value.ToBase64UrlEncoded();
			}
		}
	}
}
