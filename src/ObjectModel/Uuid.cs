/*
 * Builds a short random identifier from 16 random bytes encoded as base32, with trailing '='
 * padding removed.
 */
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel.Security;

namespace TalroNix.OnePassword.ObjectModel
{
    public class Uuid {
        public static string CreateShort() {
            return Cryptography.GenerateRandom(16).ToBase32().TrimEnd('=');
        }
    }
}
