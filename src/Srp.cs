using System;
using System.Linq;
using System.Numerics;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Secure Remote Password protocol.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores", Justification = "We're trying to match the naming used by the SRP spec."), System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "We're trying to match the naming used by the SRP spec.")]
    internal sealed class Srp
    {
        private readonly SrpGroup SrpGroup;
        private readonly string User;
        private readonly string Password;
        private readonly SecretKey SecretKey;
        private readonly SrpParameters SrpParameters;
        /// <summary>
        /// Random client secret set in the constructor; A and the session key both use it, so they
        /// match each other.
        /// </summary>
        private BigInteger? SeedA;
        private BigInteger? _A;
        private string _I;
        private BigInteger? _X;
        private BigInteger? _Verifier;

        public BigInteger A
        {
            get
            {
                if (!_A.HasValue)
                {
                    _A = SrpComputeA(SrpGroup.g, SrpGroup.N, SeedA);
                }

                return _A.Value;
            }
        }

        public string I
        {
            get
            {
                if (_I == null)
                {
                    // SrpComputeI accepts only SRPg-4096 and SRP-4096, so any other method throws
                    // here even though the constructor accepted it.
                    _I = SrpComputeI(User, Password, SrpParameters.Salt, SrpParameters.Iterations, SrpParameters.Method, SecretKey);
                }

                return _I;
            }
        }

        public BigInteger X
        {
            get
            {
                if (!_X.HasValue)
                {
                    if (SrpParameters.Iterations == 0)
                    {
                        _X = SrpComputeX(SrpParameters.Salt, User, Password);
                    }
                    else
                    {
                        _X = SrpComputeX(SrpParameters.Algorithm, SrpParameters.Salt, I);
                    }
                }

                return _X.Value;
            }
        }

        public BigInteger Verifier
        {
            get
            {
                if (!_Verifier.HasValue)
                {
                    _Verifier = SrpComputeVerifier(SrpGroup.g, X, SrpGroup.N);
                }

                return _Verifier.Value;
            }
        }

        public Srp(string user, string password, SecretKey personalKey, SrpParameters srpParameters = null)
        {
            User = user;
            Password = password;
            SecretKey = personalKey;
            // Null parameters fall back to the shared default, whose salt is generated once and
            // reused for every instance using it.
            SrpParameters = srpParameters ?? SrpParameters.Default;

            // The SRPg- and SRP- spelling of a bit size map to the same group; any other method
            // throws ArgumentException.
            switch (SrpParameters.Method)
            {
                case "SRPg-2048":
                case "SRP-2048":
                    SrpGroup = SrpGroup.Group2048;
                    break;
                case "SRPg-3072":
                case "SRP-3072":
                    SrpGroup = SrpGroup.Group3072;
                    break;
                case "SRPg-4096":
                case "SRP-4096":
                    SrpGroup = SrpGroup.Group4096;
                    break;
                case "SRPg-6144":
                case "SRP-6144":
                    SrpGroup = SrpGroup.Group6144;
                    break;
                case "SRPg-8192":
                case "SRP-8192":
                    SrpGroup = SrpGroup.Group8192;
                    break;
                default:
                    throw new ArgumentException(string.Format("Unknown SRP method {0}", SrpParameters.Method));
            }
#pragma warning disable CA5394
            // 32 random bytes read as a signed BigInteger may be negative, so Abs makes the secret
            // non-negative.
            SeedA = BigInteger.Abs(new BigInteger(Cryptography.GenerateRandom(32)) + 1);
#pragma warning restore CA5394
        }

        public byte[] GetKeyMaterial(string sessionId, string userBString)
        {
            // Returns null when the server's B is a multiple of N; reading X and A here fills
            // their caches if they are still empty.
            return SrpGetKeyMaterial(sessionId, userBString, SrpGroup.N, SrpGroup.g, X, SeedA.Value, A);
        }

#pragma warning disable CA5394 //Do not use insecure randomness
        private static BigInteger SrpComputeA(BigInteger g, BigInteger n, BigInteger? seedA = null)
        {
            return BigInteger.ModPow(g, seedA ?? Cryptography.GenerateRandom(32).ToPositiveBigInteger(), n);
        }
#pragma warning restore CA5394

        private static string SrpComputeI(string user, string hashedPassword, byte[] salt, uint iterations, string method, SecretKey secretKey = null)
        {
            switch (method)
            {
                case "SRPg-4096":
                    // SRPg-4096 keeps the password and replaces the salt with a 32-byte
                    // HKDF-SHA256 of salt, method name and user; SRP-4096 keeps the salt and
                    // pre-hashes the password.
                    salt = Cryptography.HkdfSha256(salt, method.ToBytesFromUtf8(), user.ToBytesFromUtf8(), 32).ToArray();
                    break;
                case "SRP-4096":
                    hashedPassword = Cryptography.HashPassword(hashedPassword);
                    break;
                default:
                    throw new NotSupportedException(string.Format("Method {0} is not supported.", method));
            }

            // A null password gives a null I.
            return hashedPassword == null ? null : ComputeApH(hashedPassword);

            string ComputeApH(string pH)
            {
                byte[] pPH = The.AppHost.Pbkdf2Hmac256(pH, salt, (int)iterations);

                // When a secret key is given, Combine is called on the PBKDF2 output before it is
                // hex-encoded.
                secretKey?.Combine(pPH);

                // SRPg-4096 gives bare hex, while SRP-4096 prefixes the user and a colon.
                switch (method)
                {
                    case "SRPg-4096":
                        return pPH.ToHex();
                    case "SRP-4096":
                        return string.Format("{0}:{1}", user, pPH.ToHex());
                    default:
                        throw new NotSupportedException(string.Format("Method {0} is not supported.", method));
                }
            }
        }

        // H(salt | H( user + ':' + password ))
        private static BigInteger SrpComputeX(byte[] salt, string user, string password)
        {
            var xH = Cryptography.Sha1(salt, Cryptography.Sha1((user + ":" + password).ToBytesFromUtf8()));

            return xH.ToPositiveBigInteger();
        }

        private static BigInteger SrpComputeX(string algorithm, byte[] salt, string i)
        {
            switch (algorithm)
            {
                case "PBES2g-HS256":
                    {
                        return i.ToBytesFromHex().ToPositiveBigInteger();
                    }
                case "PBES2-HS256":
                    {
                        var xH = Cryptography.Sha1(salt, Cryptography.Sha1(i.ToBytesFromUtf8()));
                        return xH.ToPositiveBigInteger();
                    }
                default:
                    throw new ArgumentException(string.Format("SRP algorithm {0} is not supported.", algorithm), "algorithm");
            }
        }

        // v = g ^ x % n
        private static BigInteger SrpComputeVerifier(BigInteger g, BigInteger x, BigInteger n)
        {
            return BigInteger.ModPow(g, x, n);
        }

        private static byte[] SrpGetKeyMaterial(
            string sessionId,
            string userBString,
            BigInteger n,
            BigInteger g,
            BigInteger x,
            BigInteger seedA,
            BigInteger A)
        {
            var b = userBString.ToPositiveBigIntegerFromHex();

            if (!SrpVerifyBModN(b, n))
            {
                return null;
            }

            var sessionIdBytes = sessionId.ToBytesFromUtf8();
            // The multiplier k is the session id's UTF-8 bytes read as a positive number, not a
            // hash of them.
            var k = sessionIdBytes.ToPositiveBigInteger();

            // u hashes the hex of A followed by B's text exactly as received, so the server's hex
            // formatting affects the key.
            var uHash = Cryptography.Sha256((A.ToHex() + userBString).ToBytesFromUtf8());
            var u = uHash.ToPositiveBigInteger();

            // Exponent is a + u·x, with the product and the sum each reduced mod N.
            var exponent = (seedA + BigInteger.Abs((u * x) % n)) % n;
            // v is recomputed here instead of being read from Verifier.
            var v = BigInteger.ModPow(g, x, n);
            var vAbs = BigInteger.Abs(v);

            var kvModN = (vAbs * k) % n;
            var kv = BigInteger.Abs(kvModN);

            // Since B is non-negative and kv lies in 0..N−1, one addition of N lifts any negative
            // difference into range, e.g. N = 23, B = 5, kv = 9 gives −4, then 19.
            var bMinusKv = b - kv;
            if (bMinusKv.Sign < 0)
            {
                bMinusKv = bMinusKv + n;
            }

            bMinusKv = bMinusKv % n;

            var premaster = BigInteger.ModPow(bMinusKv, exponent, n);
            // The premaster is hashed as the UTF-8 bytes of its hex text, not as its raw bytes.
            var premasterHexBytes = premaster.ToHex().ToBytesFromUtf8();
            var result = Cryptography.Sha256(premasterHexBytes);

            return result;
        }

        private static bool SrpVerifyBModN(BigInteger b, BigInteger n) => !(b % n).IsZero;
    }
}
