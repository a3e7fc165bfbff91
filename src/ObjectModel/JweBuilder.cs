using TalroNix.OnePassword.Framework;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// Collects JWE fields through write-only properties and serializes them. Unlike Jwe, it checks
	/// only for null, so empty strings and empty arrays are still written.
	/// </summary>
	internal sealed class JweBuilder
	{
		public string alg { private get; set; }
		public string enc { private get; set; }
		public string kid { private get; set; }
		public string cty { private get; set; }
		public byte[] iv { private get; set; }
		public byte[] data { private get; set; }
		public int p2c { private get; set; }
		public byte[] p2s { private get; set; }

		public JObject ToJson()
		{
			var json = new JObject();
			if (alg != null) json["alg"] = alg;
			if (enc != null) json["enc"] = enc;
			if (kid != null) json["kid"] = kid;
			if (cty != null) json["cty"] = cty;
			if (iv != null) json["iv"] = iv.ToBase64UrlEncoded();
			if (data != null) json["data"] = data.ToBase64UrlEncoded();
			// A zero p2c is left out, and a negative value is written as it is.
			if (p2c != 0) json["p2c"] = p2c;
			if (p2s != null) json["p2s"] = p2s.ToBase64UrlEncoded();
			return json;
		}

		/// <summary>
		/// Goes through ToJson, so the Jwe reads back the base64url text that was just written.
		/// </summary>
		public Jwe ToJwe() => new Jwe(ToJson());
	}
}
