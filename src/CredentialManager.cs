using System;
using System.Runtime.InteropServices;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Reads the credentials that Windows keeps for the current user.
    /// </summary>
    internal static class CredentialManager
    {
        /// <summary>
        /// Returns the generic credential saved for the target, else the Windows (domain password)
        /// one, else null.
        /// </summary>
        public static Credential ReadCredential(string target)
        {
            foreach (var credentialType in new[] { CredentialType.Generic, CredentialType.DomainPassword })
            {
                if (!Advapi32.CredRead(target, credentialType, 0, out IntPtr credentialPtr))
                    continue;

                try
                {
                    var native = Marshal.PtrToStructure<NativeCredential>(credentialPtr);
                    // The blob of a password credential holds UTF-16 text.
                    string password = native.CredentialBlobSize > 0
                        ? Marshal.PtrToStringUni(native.CredentialBlob, native.CredentialBlobSize / 2)
                        : null;
                    return new Credential(credentialType, target, native.UserName, password);
                }
                finally
                {
                    Advapi32.CredFree(credentialPtr);
                }
            }

            return null;
        }

        /// <summary>
        /// The credential structure that CredReadW returns, with its strings in UTF-16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeCredential
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public long LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }
    }
}
