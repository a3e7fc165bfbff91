/*
 * Stores and reads string secrets as generic Windows credentials, using the key as the target name
 * and the value's UTF-8 bytes as the credential blob. Writing a null value deletes the credential
 * instead. Failures are logged as warnings with the Win32 error code and reported as null or
 * false. Unmanaged memory is released in finally blocks on the paths that allocate it.
 */
using System;
using System.Runtime.InteropServices;

namespace TalroNix.OnePassword
{
    internal sealed class LocalUserSecrets : ILocalUserSecrets
    {
        private const int CRED_TYPE_GENERIC = 0x1;
        private const int CRED_PERSIST_LOCAL_MACHINE = 0x2;

        String ILocalUserSecrets.Read(string key)
        {
            IntPtr nCredPtr;
            if (!Api.CredRead(key, CRED_TYPE_GENERIC, 0, out nCredPtr))
            {
                The.Console.Warning($"CredRead() error 0x{System.Runtime.InteropServices.Marshal.GetLastWin32Error():x08}");
                return null;
            }

            // Guards against a call that reports success but still hands back no pointer.
            if (nCredPtr == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var credential = Marshal.PtrToStructure<CREDENTIAL>(nCredPtr);
                var password = credential.CredentialBlob;
                // Copies exactly CredentialBlobSize bytes into managed memory before the native
                // buffer is freed, so the returned string never depends on released memory.
                var stringPassword = new byte[credential.CredentialBlobSize];
                Marshal.Copy(password, stringPassword, 0, stringPassword.Length);
                return stringPassword.ToStringFromUtf8();
            }
            finally
            {
                // The buffer returned by CredRead is released with CredFree even if marshalling or
                // decoding throws.
                Api.CredFree(nCredPtr);
            }
        }

        bool ILocalUserSecrets.Write(string key, string value)
        {
            if (value == null)
            {
                // Delete the credential.
                if (!Api.CredDelete(key, CRED_TYPE_GENERIC, 0))
                {
                    var win32LastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();

                    // Ignore Not Found error.
                    if (win32LastError != 0x490)
                    {
                        The.Console.Warning($"CredDelete() error 0x{win32LastError:x08}");
                    }

                    // Any failed delete returns false, including a credential that does not exist.
                    // For that case only the warning is suppressed.
                    return false;
                }
            }
            else
            {
                // Write the credential.
                var bytePassword = value.ToBytesFromUtf8();
                var credential = new CREDENTIAL
                {
                    Flags = 0,
                    Type = CRED_TYPE_GENERIC,
                    TargetName = key,
                    CredentialBlob = Marshal.AllocHGlobal(bytePassword.Length),
                    CredentialBlobSize = bytePassword.Length,
                    Persist = CRED_PERSIST_LOCAL_MACHINE
                };
                try
                {
                    Marshal.Copy(bytePassword, 0, credential.CredentialBlob, credential.CredentialBlobSize);
                    if (!Api.CredWrite(ref credential, 0))
                    {
                        The.Console.Warning($"CredWrite() error 0x{System.Runtime.InteropServices.Marshal.GetLastWin32Error():x08}");
                        return false;
                    }
                }
                finally
                {
                    // The HGlobal blob is freed on every path, including a failed write or an
                    // exception thrown by Marshal.Copy.
                    Marshal.FreeHGlobal(credential.CredentialBlob);
                }
            }

            return true;
        }
    }
}
