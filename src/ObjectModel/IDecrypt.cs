/*
 * Decrypts a Jwe to bytes, with an obsolete string variant.
 */
using Newtonsoft.Json.Linq;
using System;

namespace TalroNix.OnePassword.ObjectModel {
    internal interface IDecrypt {
        [Obsolete("use DecryptToBytes")]
        String DecryptToString(Jwe jwe);
        Byte[] DecryptToBytes(Jwe jwe);
    }
}
