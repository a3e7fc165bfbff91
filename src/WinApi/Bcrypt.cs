/*
 * Derives PBKDF2 keys through the framework and declares P/Invoke entry points into the Windows
 * CNG library bcrypt.dll, plus layouts for its buffer-list structures. The native functions return
 * an NTSTATUS code, zero on success, instead of throwing. Handles follow CNG ownership order: open
 * a provider, create or import keys from it, use them, then DestroyKey each key before
 * CloseAlgorithmProvider.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace TalroNix.OnePassword.WinApi {
    public static class Bcrypt {
        /// <summary>
        /// PBKDF2 of the UTF-8 password: 32 bytes with HMAC-SHA1 (a key and an IV of 16 each) or
        /// HMAC-SHA256, 64 with HMAC-SHA512 (two keys of 32). The framework's PBKDF2 does the work,
        /// so it runs on every machine.
        /// </summary>
        public static byte[] Pbkdf2Hmac1(string password, byte[] salt, int iterations)
            => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA1, 32);

        public static byte[] Pbkdf2Hmac256(string password, byte[] salt, int iterations)
            => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);

        public static byte[] Pbkdf2Hmac512(string password, byte[] salt, int iterations)
            => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA512, 64);

        /// <summary>
        /// pParameterList points to a BCryptBufferDesc; pcbResult receives the byte count written
        /// to pbDerivedKey.
        /// </summary>
        [DllImport("bcrypt", EntryPoint= "BCryptKeyDerivation")]
        public static extern int KeyDerivation(IntPtr hKey, IntPtr pParameterList, [Out]byte[] pbDerivedKey, int cbDerivedKey, out int pcbResult, int dwFlags);

        /// <summary>
        /// Unicode marshalling because CNG takes algorithm and implementation names as wide
        /// strings; a null pszImplementation selects the default provider.
        /// </summary>
        [DllImport("bcrypt", EntryPoint= "BCryptOpenAlgorithmProvider", CharSet=CharSet.Unicode)]
        public static extern int OpenAlgorithmProvider(out IntPtr phAlgorithm, string pszAlgId, string pszImplementation, int dwFlags);

        [DllImport("bcrypt", EntryPoint= "BCryptGenerateSymmetricKey")]
        public static extern int GenerateSymmetricKey(IntPtr hAlgorithm, out IntPtr phKey, byte[] pbKeyObject, uint cbKeyObject, byte[] pbSecret, int cbSecret, int dwFlags);

        /// <summary>
        /// cIterations is 64-bit to match the native ULONGLONG; hPrf must be an HMAC algorithm
        /// handle.
        /// </summary>
        [DllImport("bcrypt", EntryPoint= "BCryptDeriveKeyPBKDF2")]
        public static extern int DeriveKeyPBKDF2( [In] IntPtr hPrf, [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbPassword, [In] int cbPassword, [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbSalt, [In] int cbSalt, [In] long cIterations, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbDerivedKey, [In] int cbDerivedKey, [In] int dwFlags);

        [DllImport("bcrypt", EntryPoint= "BCryptSetProperty", CharSet = CharSet.Unicode)]
        public static extern int SetProperty( IntPtr hObject, string pszProperty, byte[] pbInput, int cbInput, int dwFlags );

        [DllImport("bcrypt", EntryPoint= "BCryptImportKey", CharSet=CharSet.Unicode)]
        public static extern int ImportKey(IntPtr hAlgorithm, IntPtr hImportKey, string pszBlobType, out IntPtr phKey, [Out] byte[] pbKeyObject, int cbKeyObject, byte[] pbInput, int cbInput, int dwFlags);

        /// <summary>
        /// pbIV is marshalled both ways because CNG updates it for chaining across calls; a null
        /// pbOutput makes pcbResult report the needed size.
        /// </summary>
        [DllImport("bcrypt", EntryPoint= "BCryptDecrypt")]
        public static extern int Decrypt(IntPtr hKey, byte[] pbInput, int cbInput, byte[] pPaddingInfo, [In, Out] byte[] pbIV, int cbIV, [Out] byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

        [DllImport("bcrypt", EntryPoint= "BCryptDestroyKey")]
        public static extern int DestroyKey(IntPtr hKey);

        [DllImport("bcrypt", EntryPoint= "BCryptCloseAlgorithmProvider")]
        public static extern int CloseAlgorithmProvider(IntPtr hAlgorithm, int dwFlags);

        [System.Diagnostics.DebuggerDisplay("Version={Version} BuffersCount={BuffersCount}")]
        [StructLayout(LayoutKind.Sequential)]
        public class BCryptBufferDesc {
            public int Version;
            public int BuffersCount;
            public IntPtr Buffers;
        }

        [System.Diagnostics.DebuggerDisplay("Type={Type} Length={Length}")]
        public struct BcryptBuffer {
            public int Length;
            public int Type;
            public IntPtr Bytes;
        }
    }
}
