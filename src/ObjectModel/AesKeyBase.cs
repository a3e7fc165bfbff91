/*
 * Provides AES-CBC helpers for key classes. Each call builds an Aes instance with the given
 * padding, runs a single TransformFinalBlock with the caller's key and IV, and disposes the
 * instance. Decryption turns cryptographic failures into a logged null result, while encryption
 * lets exceptions reach the caller.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using TalroNix.OnePassword.Framework;

namespace TalroNix.OnePassword.ObjectModel
{
    public abstract class AesKeyBase
    {
        protected static byte[] AesDecrypt(PaddingMode paddingMode, byte[] keyMaterial, byte[] initializationVector, byte[] encryptedData, int encryptedDataOffset, int encryptedDataLength)
        {
            using (Aes aes = AesCreate(paddingMode))
            {
                try
                {
                    using (ICryptoTransform decryptor = aes.CreateDecryptor(keyMaterial, initializationVector))
                    {
                        // Only the slice starting at encryptedDataOffset and running for
                        // encryptedDataLength bytes is decrypted, so callers can skip a prefix
                        // held in the same array.
                        return decryptor.TransformFinalBlock(encryptedData, encryptedDataOffset, encryptedDataLength);
                    }
                }
                catch (CryptographicException ex)
                {
                    The.Logger.LogError(ex, MethodBase.GetCurrentMethod().FormatName());

                    return null;
                }
                catch (Exception ex) when (ex.HResult == unchecked((int)0x80070017))
                {
                    // Besides CryptographicException, only exceptions with this exact HResult are
                    // logged and turned into null here; any other exception reaches the caller.
                    The.Logger.LogError(ex, MethodBase.GetCurrentMethod().FormatName());

                    return null;
                }
            }
        }

        protected static byte[] AesEncrypt(PaddingMode paddingMode, byte[] keyMaterial, byte[] initializationVector, byte[] data)
        {
            using (Aes aes = AesCreate(paddingMode))
            {
                using (ICryptoTransform encryptor = aes.CreateEncryptor(keyMaterial, initializationVector))
                {
                    return encryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        private static Aes AesCreate(PaddingMode paddingMode)
        {
            Aes aes = Aes.Create();

            // The cipher mode is fixed for every caller; only the padding varies.
            aes.Mode = CipherMode.CBC;
            aes.Padding = paddingMode;

            return aes;
        }
    }
}
