using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace TalroNix.OnePassword
{
    internal static class ByteArrayExtensions
    {
        internal const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static byte[] Append(this byte[] bytes, params byte[][] others)
        {
            var result = new byte[bytes.Length + others.Sum(other => other.Length)];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            var offset = bytes.Length;
            foreach (var other in others)
            {
                Buffer.BlockCopy(other, 0, result, offset, other.Length);
                offset += other.Length;
            }
            return result;
        }

        public static byte[] GetRange(this byte[] bytes, int index, int count)
        {
            var result = new byte[count];
            Buffer.BlockCopy(bytes, index, result, 0, count);
            return result;
        }

        /// <summary>
        /// True when both hold the same bytes, compared in constant time; a null equals only a null.
        /// </summary>
        public static bool Compare(this byte[] bytes, byte[] other)
            => bytes == null || other == null ? bytes == other : CryptographicOperations.FixedTimeEquals(bytes, other);

        public static string ToStringFromUtf8(this byte[] bytes) => bytes == null ? null : Encoding.UTF8.GetString(bytes);

        public static string ToHex(this byte[] bytes) => bytes == null ? null : Convert.ToHexStringLower(bytes);

        /// <summary>
        /// Lower-case hex of a non-negative value, without leading zeros.
        /// </summary>
        public static string ToHex(this BigInteger value)
        {
            var hex = Convert.ToHexStringLower(value.ToByteArray(isUnsigned: true, isBigEndian: true)).TrimStart('0');
            return hex.Length > 0 ? hex : "0";
        }

        /// <summary>
        /// Reads the bytes as an unsigned big-endian number.
        /// </summary>
        public static BigInteger ToPositiveBigInteger(this byte[] bytes) => new BigInteger(bytes, isUnsigned: true, isBigEndian: true);

        /// <summary>
        /// RFC 4648 Base32, upper case, padded with '=' to a multiple of 8 characters.
        /// </summary>
        public static string ToBase32(this byte[] bytes)
        {
            var result = new StringBuilder((bytes.Length + 4) / 5 * 8);
            int buffer = 0, bits = 0;
            foreach (var b in bytes)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    result.Append(Base32Alphabet[(buffer >> bits) & 31]);
                }
            }
            if (bits > 0)
                result.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
            while (result.Length % 8 != 0)
                result.Append('=');
            return result.ToString();
        }

        /// <summary>
        /// Decodes RFC 4648 Base32 in either case, with or without padding; null for null, empty or
        /// invalid input.
        /// </summary>
        public static byte[] ToBytesFromBase32(this string base32)
        {
            var codes = base32?.TrimEnd('=');
            if (string.IsNullOrEmpty(codes))
                return null;

            var result = new byte[codes.Length * 5 / 8];
            int buffer = 0, bits = 0, index = 0;
            foreach (var c in codes)
            {
                var value = Base32Alphabet.IndexOf(char.ToUpperInvariant(c));
                if (value < 0)
                    return null;
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    result[index++] = (byte)(buffer >> bits);
                }
            }
            return result;
        }
    }

    internal static class Bytes
    {
        private static readonly string[] Units = { "bytes", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// A size for people to read, such as "512 bytes" or "1.5 MB" (steps of 1024).
        /// </summary>
        public static string ToReadableByteString(this long bytes)
        {
            double size = bytes;
            var unit = 0;
            while (Math.Abs(size) >= 1024 && unit < Units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return unit == 0 ? $"{bytes:n0} {Units[0]}" : $"{size:0.#} {Units[unit]}";
        }
    }
}
