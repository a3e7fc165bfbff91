/*
 * Holds the fields of a JWE message and converts between them and compact JSON, with iv, data and
 * p2s stored as base64url text and decoded to bytes. The parsing constructors read each field
 * separately, so a missing field leaves null or, for p2c, 0. CreateJson writes a field only when
 * it is non-null or non-empty, so such fields drop out again on serialization.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Text;

namespace TalroNix.OnePassword
{
    #region Jwe

    /// <summary>
    /// Struct capable of representing the raw contents of a JWE message; provides JSON serialization, parsing, etc.
    /// </summary>
    [DebuggerDisplay("{kid}, {alg}, {enc}")]
    sealed class Jwe
    {
        public static Jwe Empty { get; } = new Jwe((JObject)null);
        public Jwe(string json) : this(Json.TryParse(json))
        {

        }

        public Jwe(byte[] bytes) : this(Json.TryParse(bytes))
        {

        }

        public Jwe(JObject json)
        {
            this.Alg = Json.GetString(json, "alg");
            this.Enc = Json.GetString(json, "enc");
            this.Kid = Json.GetString(json, "kid");
            this.Cty = Json.GetString(json, "cty");
            this.Iv = Json.GetString(json, "iv").ToBytesFromBase64UrlEncoded();
            this.Data = Json.GetString(json, "data").ToBytesFromBase64UrlEncoded();
            this.P2C = Json.GetUint(json, "p2c") ?? 0;
            this.P2S = Json.GetString(json, "p2s").ToBytesFromBase64UrlEncoded();
        }

        public string Alg { get; }
        public string Enc { get; }
        public string Kid { get; }
        public string Cty { get; }
        public byte[] Iv { get; }
        public byte[] Data { get; }
        public uint P2C { get; }
        public byte[] P2S { get; }

        /// <summary>
        /// Wraps raw bytes as Data without parsing them. The unused bool gives the private
        /// constructor a signature distinct from the public byte[] constructor, which parses JSON.
        /// </summary>
        public static Jwe FromData(byte[] data) => new Jwe(data, false);

        public static JObject CreateJson(string alg, string enc, string kid, string cty, byte[] iv, byte[] data, int p2c, byte[] p2s)
        {
            var json = new JObject();
            if (alg != null) json["alg"] = alg;
            if (enc != null) json["enc"] = enc;
            if (kid != null) json["kid"] = kid;
            if (cty != null) json["cty"] = cty;
            if (iv?.Length > 0) json["iv"] = iv.ToBase64UrlEncoded();
            if (data?.Length > 0) json["data"] = data.ToBase64UrlEncoded();
            if (p2c != 0) json["p2c"] = p2c;
            if (p2s?.Length > 0) json["p2s"] = p2s.ToBase64UrlEncoded();

            return json;
        }

        /// <summary>
        /// P2C is narrowed to int for CreateJson, where 0 means the p2c field is omitted.
        /// </summary>
        public string ToJweString() => CreateJson(Alg, Enc, Kid, Cty, Iv, Data, (int)P2C, P2S).ToString(Formatting.None);

        public byte[] ToJweBytes() => ToJweString().ToBytesFromUtf8();

        private Jwe(byte[] data, bool dummy)
        {
            this.Data = data;
        }
    }
    #endregion
}
