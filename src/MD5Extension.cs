/*
 * Extends strings with the lowercase hex MD5 digest of their UTF-8 bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TalroNix.OnePassword
{
    internal static class MD5Extension
    {
        public static String GetMD5HexDigest(this String aString)
        {
            // Null or empty input yields null rather than a hash.
            if (String.IsNullOrEmpty(aString))
            {
                return null;
            }

            return BitConverter.ToString(MD5.HashData(Encoding.UTF8.GetBytes(aString))).Replace("-", "").ToLower();
        }
    }
}
