/*
 * Generates time-based one-time codes from an HMAC key, per RFC 6238. Create parses a setup URL or
 * bare secret into a key, period and digit count. GetValue turns a moment into the code for its
 * time step, plus the seconds already spent in that step.
 */
using System;
using System.Security.Cryptography;

namespace TalroNix.OnePassword
{
    public class Totp
    {
        private const int MaxCodeLength = 9;
        /// <summary>
        /// Entry n is 10^n, the modulus that keeps n digits; entry 0 goes unused because lengths
        /// start at 1.
        /// </summary>
        private static int[] Powers = { 0, 10, 100, 1000, 10000, 100000, 1000000, 10000000, 100000000, 1000000000 };

        private KeyedHashAlgorithm Key;
        private int CodeLength;

        public int IntervalSeconds { get; }

        public Totp(KeyedHashAlgorithm key, int intervalSeconds = 30, int codeLength = 6)
        {
            if (intervalSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(intervalSeconds), "must be above 0");
            if (codeLength < 1 || codeLength > MaxCodeLength) throw new ArgumentOutOfRangeException(nameof(codeLength), $"must be between 1 and {MaxCodeLength}");

            Key = key ?? throw new ArgumentNullException(nameof(key));
            IntervalSeconds = intervalSeconds;
            CodeLength = codeLength;
        }

        /// <summary>
        /// This takes a URL with algorithm, secret, period and digits parameters, or a bare secret.
        /// It returns null when no key can be built or digits or period is out of range.
        /// </summary>
        public static Totp Create(string urlOrSecret)
        {
            if (string.IsNullOrEmpty(urlOrSecret))
            {
                return null;
            }

            var url = new ParsedUrl(urlOrSecret);
            Func<byte[], KeyedHashAlgorithm> macAlgorithm = null;
            KeyedHashAlgorithm key = null;
            int intervalSeconds = 0, codeLength = 0;

            url.VisitString("algorithm", (string algorithm) =>
            {
                // Names match case-insensitively, and anything unrecognised, including sha1 or no
                // value, falls back to HMAC-SHA1.
                macAlgorithm = "md5".Equals(algorithm, StringComparison.OrdinalIgnoreCase) ? (Func<byte[], KeyedHashAlgorithm>)(k => new HMACMD5(k))
                             : "sha256".Equals(algorithm, StringComparison.OrdinalIgnoreCase) ? (Func<byte[], KeyedHashAlgorithm>)(k => new HMACSHA256(k))
                             : "sha384".Equals(algorithm, StringComparison.OrdinalIgnoreCase) ? (Func<byte[], KeyedHashAlgorithm>)(k => new HMACSHA384(k))
                             : "sha512".Equals(algorithm, StringComparison.OrdinalIgnoreCase) ? (Func<byte[], KeyedHashAlgorithm>)(k => new HMACSHA512(k))
                             : (Func<byte[], KeyedHashAlgorithm>)(k => new HMACSHA1(k));
            }, true);

            url.VisitString("secret", (string secret) =>
            {
                // With no secret parameter the whole input is taken as a bare secret; this visit
                // calls macAlgorithm, so it has to run after the algorithm visit.
                var s = (secret ?? urlOrSecret).KeepBase32CodesOnly();
                var k = s.ToBytesFromBase32();
                key = k != null ? macAlgorithm(k) : null;
            }, true);

            if (key == null) return null;

            url.VisitInt("period", (int value) =>
            {
                intervalSeconds = value;
            }, 30);

            url.VisitInt("digits", (int value) =>
            {
                codeLength = value;
            }, 6);

            // Values from the URL that the constructor would throw on give null here instead.
            return intervalSeconds <= 0 || codeLength < 1 || codeLength > MaxCodeLength ? null : new Totp(key, intervalSeconds, codeLength);
        }

        public string GetValue(DateTimeOffset atTime, out TimeSpan elapsed)
        {  // https://tools.ietf.org/html/rfc6238
            var unixTimeSeconds = atTime.ToUniversalTime().ToUnixTimeSeconds();
            // The counter is the number of whole intervals since the Unix epoch, reversed into
            // big-endian order: at 95 s with a 30 s period it is 3 and elapsed is 5 s.
            var times = BitConverter.GetBytes(unixTimeSeconds / IntervalSeconds);
            Array.Reverse(times);
            var hmac = Key.ComputeHash(times);
            elapsed = TimeSpan.FromSeconds(unixTimeSeconds % IntervalSeconds);
            var offset = hmac[hmac.Length - 1] & 0xf;
            // A 16-byte MD5 hash can give an offset of 13 to 15, leaving fewer than four bytes,
            // and then an empty string is returned.
            if (offset + 3 >= hmac.Length) return "";
            // Dynamic truncation: four bytes from the offset form a 31-bit number, the top bit
            // masked off so it stays non-negative.
            var bigEndianCode = (((hmac[offset] & 0x7f) << 24)
                               | ((hmac[offset + 1] & 0xff) << 16)
                               | ((hmac[offset + 2] & 0xff) << 8)
                               | (hmac[offset + 3] & 0xff));
            var code = bigEndianCode % Powers[CodeLength];
            // With 6 digits, a truncated value ending in 4567 becomes 004567.
            return code.ToString().PadLeft(CodeLength, '0');
        }
    }
}
