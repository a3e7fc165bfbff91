using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;

namespace TalroNix.OnePassword
{
    internal static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static byte[] ToBytesFromUtf8(this string text) => text == null ? null : Encoding.UTF8.GetBytes(text);

        public static byte[] ToBytesFromHex(this string hex) => hex == null ? null : System.Convert.FromHexString(hex);

        /// <summary>
        /// Reads hex digits as an unsigned number.
        /// </summary>
        public static BigInteger ToPositiveBigIntegerFromHex(this string hex) => BigInteger.Parse("0" + hex, NumberStyles.AllowHexSpecifier);

        public static string KeepAllowedCharactersOnly(this string text, string allowedCharacters)
            => new string(text.Where(allowedCharacters.Contains).ToArray());

        /// <summary>
        /// Upper-cases the text and keeps only the Base32 codes A-Z and 2-7, so that spaces, dashes
        /// and padding drop out.
        /// </summary>
        public static string KeepBase32CodesOnly(this string text)
            => text.ToUpperInvariant().KeepAllowedCharactersOnly(ByteArrayExtensions.Base32Alphabet);

        public static string TrimU0000End(this string text) => text?.TrimEnd('\0');
    }
}
