/*
 * Wraps random application key data under a key derived from the master password, and serializes
 * the iteration count, salt and encrypted data into one byte array. Creating times derivations to
 * pick an iteration count so that unlocking takes roughly half a second to five seconds. Decoding
 * derives the key again and decrypts; if that took too little or too long, it stores a newly
 * wrapped copy through the timed Create path. Each instance keeps a hash of its serialized bytes,
 * which GetHashCode returns.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Security;
using static System.FormattableString;


namespace TalroNix.OnePassword
{
    internal sealed class AppKeyData
    {
        /// <summary>
        /// When this is set and The.Settings.UseSgx is on, ToKeyAsync passes password, iterations,
        /// salt and encrypted data here and uses the returned bytes as the key data; null turns
        /// that path off.
        /// </summary>
        public static Func<string, int, byte[], byte[], Task<byte[]>> SgxMasterKeyRequest = null;

        public enum CreateErrorCodes
        {
            Success,
            PasswordIsCommon,
        }

        public static AppKeyData Create(string password, out CreateErrorCodes error, bool acceptAnyPassword = false)
        {
            error = CreateErrorCodes.Success;
            return Create(password, OpvKey.CreateApplicationKeyData());
        }

        /// <summary>
        /// Create and ToKeyAsync both pass the password through here, so the same typed text yields
        /// the same derived key: null stays null, surrounding whitespace is trimmed, and if a
        /// native library is missing the error is logged and the trimmed text is used.
        /// </summary>
        public static string NormalizePassword(string password)
        {
            if (password == null) return null;
            password = password.Trim();
            try
            {
                password = The.AppHost.Normalize(password);
            }
            catch (DllNotFoundException error)
            {
                The.Console.Error(error.ToString());
            }
            return password;
        }

        // Measure how much CPU it takes to decrypt the key and then speed it up or down as needed.
        private const int MinDerivationMs = 500;
        private const int MaxDerivationMs = 5000;

        public static AppKeyData Create(string password, byte[] applicationKeyData, bool acceptAnyPassword = false, long? prevMs = null, uint? prevIterations = null)
        {
            var stopwatch = new Stopwatch();
            var key = new AppKeyData();
            OpvKey derivedKey = null;
            uint iterations;
            // A positive previous time and count mean ToKeyAsync measured a real decode; its rate
            // sets the new count for about one second, e.g. 200,000 iterations in 250 ms gives
            // 800,000.
            if (prevMs > 0 && prevIterations > 0)
            {
                // Reencryption on unlock. 1000 is for milliseconds.
                iterations = (uint) ((prevIterations.Value * 1000.0) / prevMs.Value);
                key.Iterations = iterations;
                key.Salt = OpvKey.CreateSalt();
                stopwatch.Restart();
                derivedKey = OpvKey.CreateFromMasterPassword(NormalizePassword(password), key.Salt, key.Iterations);
                stopwatch.Stop();
            }
            else
            {
                var rnd = new Random();
                // Fresh calibration starts at a random count from 100,000 to 199,999 and runs ten
                // timed rounds, each with a new salt; the key keeps the salt, count and derived
                // key of the last round.
                iterations = (uint) rnd.Next(100*1000, 200*1000);
                for (var i = 0; i < 10; i++)
                {
                    key.Iterations = iterations;
                    key.Salt = OpvKey.CreateSalt();
                    stopwatch.Restart();
                    derivedKey = OpvKey.CreateFromMasterPassword(NormalizePassword(password), key.Salt, key.Iterations);
                    stopwatch.Stop();
                    if (i < 10)
                    {
                        // Under 500 ms the count doubles while it stays below int.MaxValue / 2;
                        // over 5000 ms it drops to three quarters while that stays above 100,000.
                        // E.g. 150,000 at 200 ms becomes 300,000, 600,000 after 400 ms, then stays
                        // after 800 ms.
                        if (stopwatch.ElapsedMilliseconds < MinDerivationMs && (ulong) iterations*2 < int.MaxValue / 2)
                        {
                            iterations *= 2;
                        }
                        else if (stopwatch.ElapsedMilliseconds > MaxDerivationMs && (ulong) iterations*3/4 > 100*1000)
                        {
                            iterations = (uint) (iterations*3L/4);
                        }
                    }
                }
            }
            The.Console.Info(Invariant($"created app key data with {iterations} iterations and expected decode time {stopwatch.ElapsedMilliseconds}ms"));
            key.EncryptedKeyData = derivedKey.ToOpdata01(applicationKeyData);
            key.HashCode = GetKeyDataHash(key.ToBytes());
            return key;
        }

        public static int GetKeyDataHash(byte[] bytes)
        {
            // Hashes the hex text of the bytes, so equal contents give equal hashes; a null hex
            // result gives 0.
            return bytes.ToHex()?.GetHashCode() ?? 0;
        }

        private int HashCode;
        private uint Iterations;
        private byte[] Salt;
        private byte[] EncryptedKeyData;

        public static AppKeyData FromBytes(byte[] bytes)
        {
            if (bytes == null) return null;
            var p = new BytesPosition(bytes);
            var key = new AppKeyData();
            // Reads fields in the order ToBytes writes them: uint iterations, int salt length,
            // salt, int data length, data.
            key.Iterations = p.ReadUint();
            key.Salt = p.ReadBytes(p.ReadInt());
            key.EncryptedKeyData = p.ReadBytes(p.ReadInt());
            key.HashCode = GetKeyDataHash(bytes);
            return key;
        }

        public byte[] ToBytes()
        {
            // Three 4-byte headers plus both arrays, e.g. 16 salt bytes and 100 data bytes need
            // 128 bytes.
            var p = new BytesPosition(4 + 4 + Salt.Length + 4 + EncryptedKeyData.Length);
            p.WriteUint(Iterations);
            p.WriteInt(Salt.Length);
            p.Write(Salt);
            p.WriteInt(EncryptedKeyData.Length);
            p.Write(EncryptedKeyData);
            return p.Bytes;
        }

        public async Task<OpvKey> ToKeyAsync(string password)
        {
            password = NormalizePassword(password);
            var sw = Stopwatch.StartNew();
            var key = OpvKey.CreateFromMasterPassword(password, Salt, Iterations);
            sw.Stop();
            var applicationKeyData = key.GetOpdata01(EncryptedKeyData);
            // Option to reencrypt key with new iterations.
            if (applicationKeyData != null && (sw.ElapsedMilliseconds < MinDerivationMs || sw.ElapsedMilliseconds > MaxDerivationMs))
            {
                // A successful decode outside the 500–5000 ms window rewraps the same key data
                // with a count scaled from this timing and replaces the stored bytes, which
                // changes their hash.
                var newAppKeyData = Create(password, applicationKeyData, false, sw.ElapsedMilliseconds, Iterations);
                The.Console.Info("Re-encrypted app password.");
                The.UserSecrets.EncryptedMasterKey = newAppKeyData.ToBytes();
            }
            if (SgxMasterKeyRequest != null && The.Settings.UseSgx)
            {
                applicationKeyData = await SgxMasterKeyRequest(password, (int) Iterations, Salt, EncryptedKeyData);
            }
            return OpvKey.CreateFromBytes(applicationKeyData);
        }

        public override int GetHashCode()
        {
            return HashCode;
        }
    }
}
