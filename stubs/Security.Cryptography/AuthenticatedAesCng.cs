// Stand-in for the outside library "Security.Cryptography" (AuthenticatedSymmetricAlgorithm,
// AuthenticatedAesCng), which no package registry here serves. Only the members that
// AuthenticatedAes.cs calls, written from that caller; the framework's AesGcm does the work.
using System;
using System.IO;

namespace Security.Cryptography
{
    public interface IAuthenticatedCryptoTransform : System.Security.Cryptography.ICryptoTransform
    {
        byte[] GetTag();
    }

    public abstract class AuthenticatedSymmetricAlgorithm
    {
        public abstract IAuthenticatedCryptoTransform CreateAuthenticatedEncryptor(byte[] key, byte[] nonce);

        public abstract System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] key, byte[] nonce, byte[] authenticatedData, byte[] tag);
    }

    /// <summary>
    /// AES in GCM mode with a 16-byte tag.
    /// </summary>
    public sealed class AuthenticatedAesCng : AuthenticatedSymmetricAlgorithm
    {
        public override IAuthenticatedCryptoTransform CreateAuthenticatedEncryptor(byte[] key, byte[] nonce)
            => new GcmTransform(key, nonce, null, null);

        public override System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] key, byte[] nonce, byte[] authenticatedData, byte[] tag)
            => new GcmTransform(key, nonce, authenticatedData, tag);

        /// <summary>
        /// GCM is no block mode: the transform gathers the whole input and encrypts or decrypts it
        /// in the final block. Decrypting with a tag that does not match throws a CryptographicException.
        /// </summary>
        private sealed class GcmTransform : IAuthenticatedCryptoTransform
        {
            private const int TagSize = 16;
            private readonly byte[] Key, Nonce, AuthenticatedData, ExpectedTag;
            private readonly MemoryStream Input = new MemoryStream();
            private byte[] Tag;

            public GcmTransform(byte[] key, byte[] nonce, byte[] authenticatedData, byte[] expectedTag)
            {
                Key = key;
                Nonce = nonce;
                AuthenticatedData = authenticatedData;
                ExpectedTag = expectedTag;
            }

            public int InputBlockSize => 1;
            public int OutputBlockSize => 1;
            public bool CanTransformMultipleBlocks => true;
            public bool CanReuseTransform => false;

            public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
            {
                Input.Write(inputBuffer, inputOffset, inputCount);
                return 0;
            }

            public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                Input.Write(inputBuffer, inputOffset, inputCount);
                var input = Input.ToArray();
                var output = new byte[input.Length];
                using (var aes = new System.Security.Cryptography.AesGcm(Key, TagSize))
                {
                    if (ExpectedTag == null)
                    {
                        Tag = new byte[TagSize];
                        aes.Encrypt(Nonce, input, output, Tag, AuthenticatedData);
                    }
                    else
                    {
                        aes.Decrypt(Nonce, input, ExpectedTag, output, AuthenticatedData);
                    }
                }
                return output;
            }

            public byte[] GetTag() => Tag;

            public void Dispose() => Input.Dispose();
        }
    }
}
