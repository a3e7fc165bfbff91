/*
 * Provides static cryptographic helpers: random bytes, HKDF-SHA256, password hashing, SRP steps
 * and wrappers over hashes and HMACs. The SRP path works in order. SrpComputeI stretches the
 * password with PBKDF2, SrpComputeX turns that result into the exponent x, and SrpComputeA makes
 * the public value A from a secret a. SrpGetKeyMaterial then combines the server's B with a, x and
 * A into a SHA-256 session key. The hash wrappers hash the concatenation of two arrays and return
 * null for a null first array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Framework;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;

namespace TalroNix.OnePassword.ObjectModel
{
    static class Cryptography
    {
        #region Random

        /// <summary>
        /// Filled by the platform's cryptographic random generator. A negative length throws from
        /// the array allocation.
        /// </summary>
        public static byte[] GenerateRandom(int length)
        {
            var result = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(result);
            return result;
        }

        #endregion

        #region HKDF

        /// <summary>
        /// HKDF extract-then-expand: prk = HMAC(salt, seed), then each block is T(i) = HMAC(prk,
        /// T(i-1) || info || i). Example: outputSize 40 needs 2 blocks, so 64 bytes are produced
        /// and the first 40 returned.
        /// </summary>
        public static List<byte> HkdfSha256(byte[] seed, byte[] info, byte[] salt, int outputSize)
        {
            byte[] prk;
            using (var hmac = new HMACSHA256(salt))
                prk = hmac.ComputeHash(seed);

            var n = (int) Math.Ceiling(1.0 * outputSize / prk.Length);
            var okm = new List<byte>();
            var t = new byte[0];
            var octetN = new byte[1];
            for (var i = 0; i < n; i++) {
                var data = new List<byte>();
                data.AddRange(t);
                if (info != null)
                {
                    data.AddRange(info);
                }
                
                // The block counter is a single byte that starts at 1.
                octetN[0] = (byte)(i + 1);
                data.AddRange(octetN);

                using (var hmac = new HMACSHA256(prk))
                {
                    var hash = hmac.ComputeHash(data.ToArray());
                    okm.AddRange(hash);
                    t = hash;
                }
            }

            return okm.GetRange(0, outputSize);
        }

        #endregion

        #region HashPassword

        /// <summary>
        /// SHA-256 of the UTF-8 bytes, returned as base64url text.
        /// </summary>
        public static string HashPassword(string password) =>
            Sha256(password.ToBytesFromUtf8()).ToBase64UrlEncoded();

        #endregion

        #region Sha1

        public static string ToSha1String(this string text)
        {
            // Null text yields null rather than a hash.
            if (text == null)
            {
                return null;
            }

            return Sha1(text.ToBytesFromUtf8()).ToBase64UrlEncoded();
        }

        #endregion

        public static BigInteger SrpComputeA(BigInteger g, BigInteger n, BigInteger? seedA = null)
        {
            // Without seedA, the secret is 32 random bytes read as a positive integer; A = g^a mod
            // n.
            return BigInteger.ModPow(g, seedA ?? GenerateRandom(32).ToPositiveBigInteger(), n);
        }

        public static string SrpComputeI(string user, string hashedPassword,
            byte[] salt, uint iterations, string method,
            SecretKey secretKey = null)
        {
            switch (method)
            {
                // SRPg-4096 replaces the salt with HKDF(seed=salt, info=method name, salt=user, 32
                // bytes).
                case "SRPg-4096":
                    salt = HkdfSha256(salt, method.ToBytesFromUtf8(), user.ToBytesFromUtf8(), 32).ToArray();
                    break;
                case "SRP-4096":
                    // SRP-4096 hashes the password before the PBKDF2 step.
                    hashedPassword = HashPassword(hashedPassword);
                    break;
                default:
                    throw new NotSupportedException($"Method {method} is not supported.");
            }

            if (hashedPassword == null)
            {
                return null;
            }

            // PBKDF2 with HMAC-SHA256 produces 32 bytes. When a secretKey is supplied, those bytes
            // are passed to its Combine before formatting.
            var passwordBytes =
                KeyDerivation.Pbkdf2(hashedPassword, salt, KeyDerivationPrf.HMACSHA256, (int) iterations, 32);

            secretKey?.Combine(passwordBytes);

            // SRPg-4096 returns bare hex; SRP-4096 returns "user:hex".
            switch (method)
            {
                case "SRPg-4096":
                    return passwordBytes.ToHex();
                case "SRP-4096":
                    return $"{user}:{passwordBytes.ToHex()}";
                default:
                    throw new NotSupportedException($"Method {method} is not supported.");
            }
        }

        public static BigInteger SrpComputeX(byte[] salt, string user, string password)
        {
            // x = SHA1(salt || SHA1("user:password")), read as a positive integer.
            var some = Sha1(salt, Sha1($"{user}:{password}".ToBytesFromUtf8()));
            return some.ToPositiveBigInteger();
        }

        public static BigInteger SrpComputeX(string algorithm, byte[] salt, string i)
        {
            switch (algorithm)
            {
                case "PBES2g-HS256":
                    return i.ToBytesFromHex().ToPositiveBigInteger();
                case "PBES2-HS256":
                    return Sha1(salt, Sha1(i.ToBytesFromUtf8())).ToPositiveBigInteger();
                default:
                    throw new ArgumentException($"SRP algorithm {algorithm} is not supported.", nameof(algorithm));
            }
        }

        public static BigInteger SrpComputeVerifier(BigInteger g, BigInteger x, BigInteger n)
        {
            return BigInteger.ModPow(g, x, n);
        }

        public static bool SrpVerifyBModN(BigInteger b, BigInteger n)
        {
            // A B that is a multiple of n is rejected.
            return !(b % n).IsZero;
        }

        public static byte[] SrpGetKeyMaterial(string sessionId, string userBString,
            BigInteger n, BigInteger g, BigInteger x,
            BigInteger seedA, BigInteger A)
        {
            // On an invalid B, null is returned instead of key material.
            var b = userBString.ToPositiveBigIntegerFromHex();
            var validB = SrpVerifyBModN(b, n);
            if (!validB)
            {
                return null;
            }

            // The session id's UTF-8 bytes, read as an integer, serve as the multiplier on g^x.
            var m = sessionId.ToBytesFromUtf8().ToPositiveBigInteger();

            // u = SHA256(hex(A) + B as received), so B's original hex text is hashed, not a
            // re-encoding of it.
            var resU = Sha256(
                (A.ToHex() + userBString)
                .ToBytesFromUtf8());
            var u = resU.ToPositiveBigInteger();

            // Exponent (a + u·x) mod n.
            var S1 = (seedA + BigInteger.Abs(u * x % n)) % n;

            var mult1 = BigInteger.Abs(BigInteger.ModPow(g, x, n));
            var mult2 = BigInteger.Abs(mult1 * m % n);

            // Base (B − m·g^x) is brought into [0, n) before it is raised to the exponent.
            var diff = b - mult2;
            if (diff.Sign < 0)
            {
                diff += n;
            }

            diff = diff % n;
            var S = BigInteger.ModPow(
                diff,
                S1,
                n);

            // The key is SHA256 of the hex text of S.
            return Sha256(S.ToHex().ToBytesFromUtf8());
        }

        public static byte[] Md5(this byte[] bytes, byte[] otherbytes = null) =>
            Hash(bytes, otherbytes, () => MD5.Create());

        public static byte[] Sha1(this byte[] bytes, byte[] otherbytes = null) =>
            Hash(bytes, otherbytes, () => SHA1.Create());

        public static byte[] Sha256(this byte[] bytes, byte[] otherbytes = null) =>
            Hash(bytes, otherbytes, () => SHA256.Create());

        public static byte[] Sha512(this byte[] bytes, byte[] otherbytes = null) =>
            Hash(bytes, otherbytes, () => SHA512.Create());

        /// <summary>
        /// Each HMAC gets a copy of the key array.
        /// </summary>
        public static byte[] HmacMd5(byte[] key, byte[] bytes, byte[] otherbytes = null) =>
            Hash(bytes, otherbytes, () => new HMACMD5(key.ToArray()));

        public static byte[] HmacSha1(byte[] key, byte[] bytes, byte[] otherbytes = null) =>
            Hash(bytes, otherbytes, () => new HMACSHA1(key.ToArray()));

        public static byte[] HmacSha256(byte[] key, byte[] bytes, byte[] otherbytes = null) =>
            Hash(bytes, otherbytes, () => new HMACSHA256(key.ToArray()));

        public static byte[] HmacSha384(byte[] key, byte[] bytes, byte[] otherbytes = null) =>
            Hash(bytes, otherbytes, () => new HMACSHA384(key.ToArray()));

        public static byte[] HmacSha512(byte[] key, byte[] bytes, byte[] otherbytes = null) =>
            Hash(bytes, otherbytes, () => new HMACSHA512(key.ToArray()));

        /// <summary>
        /// Shared by every hash and HMAC wrapper. A null factory throws, a null input returns null,
        /// and a non-null second array is appended before hashing.
        /// </summary>
        static byte[] Hash(byte[] bytes, byte[] otherBytes, Func<HashAlgorithm> createAlgorithm)
        {

            if (createAlgorithm == null)
            {
                throw new ArgumentNullException(nameof(createAlgorithm));
            }

            if (bytes == null)
            {
                return null;
            }

            using (var algo = createAlgorithm())
            {
                if (otherBytes != null)
                {
                    bytes = bytes.Concat(otherBytes).ToArray();
                }

                return algo.ComputeHash(bytes);
            }
        }
    }
}
