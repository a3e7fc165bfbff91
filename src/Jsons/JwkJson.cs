/*
 * Translates JSON Web Keys between JwkRam and JObject. The key_ops string array becomes a
 * JwkOperations flag set and back again, the kty string maps to a JwkTypes value, and the key
 * material travels as base64url text. LoadNullable fills the given instance and returns it, or
 * returns null when no object is supplied. Save writes or removes each of these keys on the target
 * object.
 */
using System.Collections.Generic;
using System.Linq;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.Rams;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.Jsons
{
    public static class JwkJson
    {
        private const string kty = "kty";
        private const string key_ops = "key_ops";
        private const string kid = "kid";
        private const string alg = "alg";
        private const string k = "k";
        private const string ext = "ext";
        private const string sign = "sign";
        private const string verify = "verify";
        private const string encrypt = "encrypt";
        private const string decrypt = "decrypt";
        private const string wrapKey = "wrapKey";
        private const string unwrapKey = "unwrapKey";
        private const string deriveKey = "deriveKey";
        private const string deriveBits = "deriveBits";
        private const string oct = "oct";
        private const string EC = "EC";
        private const string RSA = "RSA";


        public static JwkRam LoadNullable(this JwkRam ram, JObject json)
        {
            // A null object returns null without touching ram, so callers can pass an optional key
            // entry straight through.
            if (json == null) return null;

            ram.Id = json.GetString(kid);
            ram.Algorithm = json.GetString(alg);
            ram.Key = json.GetString(k).ToBytesFromBase64UrlEncoded();
            // Ext is true only when ext holds a boolean true; a missing or false value gives
            // false.
            ram.Ext = json.GetBool(ext) == true;

            // Operations is reset first so flags from an earlier load do not carry over. Each
            // recognised op string then ORs in its flag and unrecognised strings are ignored, e.g.
            // ["sign","verify","foo"] gives Sign | Verify.
            ram.Operations = JwkOperations.None;
            foreach (var op in json.GetArray<JToken>(key_ops).Select(t => t.ToString()))
                switch (op)
                {
                    case sign: ram.Operations |= JwkOperations.Sign; break;
                    case verify: ram.Operations |= JwkOperations.Verify; break;
                    case encrypt: ram.Operations |= JwkOperations.Encrypt; break;
                    case decrypt: ram.Operations |= JwkOperations.Decrypt; break;
                    case wrapKey: ram.Operations |= JwkOperations.WrapKey; break;
                    case unwrapKey: ram.Operations |= JwkOperations.UnwrapKey; break;
                    case deriveKey: ram.Operations |= JwkOperations.DeriveKey; break;
                    case deriveBits: ram.Operations |= JwkOperations.DeriveBits; break;
                }

            switch (json.GetString(kty))
            {
                case oct: ram.KeyType = JwkTypes.Oct; break;
                case EC: ram.KeyType = JwkTypes.Ec; break;
                case RSA: ram.KeyType = JwkTypes.Rsa; break;
                // Any kty other than oct, EC or RSA, including none at all, maps to Unknown.
                default: ram.KeyType = JwkTypes.Unknown; break;
            }

            return ram;
        }

        public static JObject Save(this JwkRam ram, JObject json = null)
        {
            json = json ?? new JObject();

            json[kid] = ram.Id;
            json[alg] = ram.Algorithm;
            json[k] = ram.Key.ToBase64UrlEncoded();
            json[ext] = true;
            // The op list is built from the flags in a fixed order, so Sign | Verify always saves
            // as ["sign","verify"] whatever order was read in.
            json[key_ops] = new JArray(RamOps());

            switch (ram.KeyType)
            {
                case JwkTypes.Oct: json[kty] = oct; break;
                case JwkTypes.Ec: json[kty] = EC; break;
                case JwkTypes.Rsa: json[kty] = RSA; break;
                // For Unknown the kty key is removed, so a passed-in object does not keep a stale
                // type.
                default: json.Remove(kty); break;
            }

            return json;

            // Local iterator over ram; it runs when the JArray constructor above enumerates it.
            IEnumerable<string> RamOps()
            {
                if (ram.Operations.HasFlag(JwkOperations.Sign)) yield return sign;
                if (ram.Operations.HasFlag(JwkOperations.Verify)) yield return verify;
                if (ram.Operations.HasFlag(JwkOperations.Encrypt)) yield return encrypt;
                if (ram.Operations.HasFlag(JwkOperations.Decrypt)) yield return decrypt;
                if (ram.Operations.HasFlag(JwkOperations.WrapKey)) yield return wrapKey;
                if (ram.Operations.HasFlag(JwkOperations.UnwrapKey)) yield return unwrapKey;
                if (ram.Operations.HasFlag(JwkOperations.DeriveKey)) yield return deriveKey;
                if (ram.Operations.HasFlag(JwkOperations.DeriveBits)) yield return deriveBits;
            }

        
        }
    }
}
