/*
 * Returns Cryptography.GenerateRandom(16) as Base32 text with trailing '=' padding removed.
 */
namespace TalroNix.OnePassword
{
    public class Uuid
    {
        public static string CreateShort() => Cryptography.GenerateRandom(16).ToBase32().TrimEnd('=');
    }
}
