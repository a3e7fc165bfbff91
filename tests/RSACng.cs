// Test stand-in for the framework's RSACng, which is Windows-only (CNG): AccountEncryption's private
// keys build one for each operation, and here the platform's RSA does the work. It is declared in
// the program's namespace, so AccountEncryption.cs finds it before System.Security.Cryptography's.
using System.Security.Cryptography;

namespace TalroNix.OnePassword
{
    sealed class RSACng : RSA
    {
        readonly RSA Rsa = RSA.Create();
        public override RSAParameters ExportParameters(bool includePrivateParameters) => Rsa.ExportParameters(includePrivateParameters);
        public override void ImportParameters(RSAParameters parameters) => Rsa.ImportParameters(parameters);
        public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding) => Rsa.Encrypt(data, padding);
        public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding) => Rsa.Decrypt(data, padding);
    }
}
