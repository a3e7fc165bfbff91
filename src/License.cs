/*
 * Checks a license given as XML. The key/value pairs of its dict element are read into a
 * key-sorted list and the Signature entry is removed. The remaining values are then joined in key
 * order, encoded as UTF-8, and checked against the Base64 RSA signature using SHA-1. Cryptographic
 * failures are logged and reported as false.
 */
using System;
using System.Security.Cryptography;
using System.Xml;

namespace TalroNix.OnePassword
{
    internal sealed class License
    {
        private static RSAParameters RSAParameters = new RSAParameters()
        {
            Modulus = new byte[128],
            Exponent = new byte[]{3},
        };

        public static bool Verify(String xml)
        {
            try
            {
                using (var csp = new RSACryptoServiceProvider())
                {
                    csp.ImportParameters(RSAParameters);
                    var licenseDictionary = ParseLicenseXml(xml);
                    var signature = licenseDictionary["Signature"]?.Trim().Replace("\n", "").Replace("\r", "");
                    licenseDictionary.Remove("Signature");
                    // SortedList orders entries by key, so the signed bytes follow key names
                    // rather than XML order. For example, keys B then A in the XML join as A's
                    // value followed by B's value.
                    var data = String.Join(string.Empty, licenseDictionary.Values).ToBytesFromUtf8();
                    return csp.VerifyData(data, "SHA1", signature.Trim().ToBytesFromBase64());
                }
            }
            catch (CryptographicException exception)
            {
                The.Console.Error($"Failed to test license. {exception}");
                return false;
            }
        }

        private static System.Collections.Generic.SortedList<string, string> ParseLicenseXml(string xml)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);

            var innerDictSet = new System.Collections.Generic.SortedList<string, string>();
            var innerDict = doc.LastChild.SelectSingleNode("dict");
            // Children are read as alternating key and value nodes. An empty dict, or one with an
            // odd number of children, returns an empty list rather than pairing them wrongly.
            if (innerDict == null || !innerDict.HasChildNodes || innerDict.ChildNodes.Count%2 != 0)
            {
                return innerDictSet;
            }

            for (var i = 0; i < innerDict.ChildNodes.Count; i++)
            {
                // Pre-incrementing i consumes the value node in the same pass. A repeated key
                // makes SortedList.Add throw.
                innerDictSet.Add(
                    innerDict.ChildNodes[i].InnerText,
                    innerDict.ChildNodes[++i].InnerText);
            }

            return innerDictSet;
        }
    }
}
