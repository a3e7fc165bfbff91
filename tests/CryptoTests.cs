/*
 * xUnit tests for the library's cryptography: opdata01 and JWE encryption, password-wrapped
 * application key data, TOTP codes, secret key parsing, SRP group constants and SRP key agreement.
 * Each test builds its own keys and shares no state with the others, so they can run in any order.
 * The SRP test checks the client against a server side that the test computes itself.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using TalroNix.OnePassword;
using Xunit;

public class CryptoTests
{
    [Fact]
    public void Opdata01RoundTripsAndRefusesATamperedByte()
    {
        var key = OpvKey.CreateFromMasterPassword("master password", OpvKey.CreateSalt(), 1000);

        var opdata = key.ToOpdata01("secret note");
        Assert.Equal("secret note", key.GetOpdata01AsString(opdata));

        // Flips the lowest bit of one byte of the ciphertext. Decryption must then return null
        // rather than throw or give altered text.
        opdata[40] ^= 1;
        Assert.Null(key.GetOpdata01(opdata));
    }

    [Fact]
    public async Task AppKeyDataOpensWithItsPasswordOnly()
    {
        var applicationKeyData = OpvKey.CreateApplicationKeyData();
        var stored = AppKeyData.Create("correct horse", applicationKeyData, false, 1000, 1000).ToBytes();

        var opened = await AppKeyData.FromBytes(stored).ToKeyAsync("correct horse");
        // Each attempt parses the stored bytes afresh, so the wrong password cannot reuse anything
        // from the first open.
        var refused = await AppKeyData.FromBytes(stored).ToKeyAsync("wrong horse");

        Assert.Equal(applicationKeyData, opened.GetData());
        Assert.Null(refused);
    }

    [Fact]
    public void JweRoundTripsAndRefusesAChangedTag()
    {
        var key = new SymmetricKey("key1", "A256GCM", Cryptography.GenerateRandom(SymmetricKey.KeySize));

        var json = key.Encrypt("{\"title\":\"x\"}");
        Assert.Equal("{\"title\":\"x\"}", key.DecryptToBytes(new Jwe(json)).ToStringFromUtf8());

        // Flips the final byte of the decoded data and writes it back as base64url into the same
        // JSON object. A new Jwe then parses the altered payload, and DecryptToBytes must return
        // null.
        var data = new Jwe(json).Data;
        data[data.Length - 1] ^= 1;
        json["data"] = data.ToBase64UrlEncoded();
        Assert.Null(key.DecryptToBytes(new Jwe(json)));
    }

    [Fact]
    public void TotpGivesTheRfc6238Codes()
    {
        // RFC 6238, appendix B: the seeds are these ASCII digits, the codes have 8 digits.
        string Url(string seed, string algorithm) => $"otpauth://totp/test?secret={seed.ToBytesFromUtf8().ToBase32()}&digits=8&algorithm={algorithm}";
        var sha1 = Totp.Create(Url("12345678901234567890", "SHA1"));
        var sha256 = Totp.Create(Url("12345678901234567890123456789012", "SHA256"));
        var sha512 = Totp.Create(Url("1234567890123456789012345678901234567890123456789012345678901234", "SHA512"));

        // Each tuple holds Unix seconds and the expected SHA1, SHA256 and SHA512 codes, in that
        // order. 20000000000 exceeds the 32-bit range, so the seconds are long.
        foreach (var (seconds, codes) in new[] { (59L, "94287082 46119246 90693936"), (1111111109L, "07081804 68084774 25091201"), (20000000000L, "65353130 77737706 47863826") })
        {
            var at = DateTimeOffset.FromUnixTimeSeconds(seconds);
            Assert.Equal(codes, string.Join(" ", sha1.GetValue(at, out _), sha256.GetValue(at, out _), sha512.GetValue(at, out _)));
        }
    }

    [Fact]
    public void TotpWithAZeroPeriodIsRefused()
    {
        // A period of 0 gives no time step, and Create is expected to return null for such a URL.
        Assert.Null(Totp.Create("otpauth://totp/test?secret=GEZDGNBVGY3TQOJQ&period=0"));
    }

    [Fact]
    public void SecretKeyTypedInLowerCaseIsTheSameKey()
    {
        // Relies on SecretKey equality, so parsing must normalise case before values are compared.
        Assert.Equal(SecretKey.TryParse("A3-ASWWYB-798JRY-LJVD4-23DC2-86TVM-H43EB"), SecretKey.TryParse("a3-aswwyb-798jry-ljvd4-23dc2-86tvm-h43eb"));
    }

    [Fact]
    public void The8192BitSrpGroupUsesTheStandardGeneratorNineteen()
    {
        Assert.Equal(new BigInteger(19), SrpGroup.Group8192.g);
    }

    [Fact]
    public void SrpClientAndServerReachTheSameKeyOnlyWithTheRightPassword()
    {
        var parameters = new SrpParameters { Method = "SRPg-4096", Algorithm = "PBES2g-HS256", Iterations = 1000, Salt = Cryptography.GenerateRandom(16) };
        var secretKey = SecretKey.TryParse("A3-ASWWYB-798JRY-LJVD4-23DC2-86TVM-H43EB");
        Assert.NotNull(secretKey);
        var verifier = new Srp("user@example.com", "password", secretKey, parameters).Verifier;
        var group = SrpGroup.Group4096;
        const string sessionId = "SESSIONID";

        // The server side, written from the protocol: B = k*v + g^b with k the session id's number,
        // u = H(hex A | hex B), S = (A * v^u)^b, key = SHA-256 of hex S.
        string ServerB(BigInteger b) => ((sessionId.ToBytesFromUtf8().ToPositiveBigInteger() * verifier + BigInteger.ModPow(group.g, b, group.N)) % group.N).ToHex();
        byte[] ServerKey(BigInteger a, BigInteger b)
        {
            var u = Cryptography.Sha256((a.ToHex() + ServerB(b)).ToBytesFromUtf8()).ToPositiveBigInteger();
            // Reduces A·v^u mod N first, so the exponentiation by b works on a number below N.
            var s = BigInteger.ModPow(a * BigInteger.ModPow(verifier, u, group.N) % group.N, b, group.N);
            return Cryptography.Sha256(s.ToHex().ToBytesFromUtf8());
        }

        var serverSecret = Cryptography.GenerateRandom(32).ToPositiveBigInteger();
        var client = new Srp("user@example.com", "password", secretKey, parameters);
        var impostor = new Srp("user@example.com", "passw0rd", secretKey, parameters);

        // The client must hash the same session id and hex strings as the server for the two keys
        // to match.
        Assert.Equal(ServerKey(client.A, serverSecret), client.GetKeyMaterial(sessionId, ServerB(serverSecret)));
        // The impostor derives its key from another password, while the server keeps using the
        // verifier built from "password", so the keys differ.
        Assert.NotEqual(ServerKey(impostor.A, serverSecret), impostor.GetKeyMaterial(sessionId, ServerB(serverSecret)));
    }
}
