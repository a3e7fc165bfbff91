using System;
using System.Text;

namespace TalroNix.OnePassword
{
    internal static class MD5Extension
    {
        public static String GetMD5HexDigest(this String aString)
        {
            // Null or empty input yields null, not a digest.
            if (String.IsNullOrEmpty(aString))
            {
                return null;
            }

            return BitConverter.ToString(MD5Core.GetHash(aString, Encoding.UTF8)).Replace("-", "").ToLower();
        }
    }
}
