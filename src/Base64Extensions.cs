using System;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Base64 and base64url (RFC 4648, section 5, written without padding) conversions; null stays null.
    /// </summary>
    internal static class Base64Extensions
    {
        public static string ToBase64(this byte[] bytes) => bytes == null ? null : Convert.ToBase64String(bytes);

        public static byte[] ToBytesFromBase64(this string base64) => base64 == null ? null : Convert.FromBase64String(base64);

        public static string ToBase64UrlEncoded(this byte[] bytes)
            => bytes == null ? null : Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Takes the encoding with or without its padding.
        /// </summary>
        public static byte[] ToBytesFromBase64UrlEncoded(this string base64Url)
        {
            if (base64Url == null)
                return null;

            var base64 = base64Url.TrimEnd('=').Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }

        public static byte[] ToBytesFromBase64UrlEncoded(this JToken token) => token?.Value<string>().ToBytesFromBase64UrlEncoded();
    }
}
