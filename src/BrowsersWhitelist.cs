/*
 * Maps code-signing publisher names to the extension origins of the browser family each one ships,
 * and answers whether a name is one of the keys.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace TalroNix.OnePassword
{
    internal static class BrowsersWhitelist
    {
        /// <summary>
        /// Only the key is tested, and the origin array that is found is thrown away. A name that
        /// is not listed, or listed with different casing, returns false. A null name makes the
        /// dictionary throw ArgumentNullException.
        /// </summary>
        public static bool IsKnownPublisher(string publisher)
            => OriginsByCompany.TryGetValue(publisher, out _);

        private static readonly string[] ChromeExtensionOrigins = {
            "chrome-extension://jcjaoeifeheahnjbolddgagkiahngegm",
            "chrome-extension://aomjjhallfgjeglblehebfpbcfeobpgk",
            "chrome-extension://phicbbndgmmpogmijjkbmdhpioaieaha",
            "chrome-extension://fpnbobholfpcolmkinlokiaaanjilcop",
            "chrome-extension://ffgeebhnlfcekjbfekfppddlklaopmok",
        };

        private static readonly string[] FirefoxExtensionOrigins = {
            "resource://onepassword-at-talronix-dot-com",
            "resource://onepassword4-at-talronix-dot-com",
        };

        private static readonly string[] SafariExtensionOrigins = {
            "safari-extension://com.talronix.onepassword4",
        };

        private static readonly string[] EdgeExtensionOrigins = {
            "https://1PasswordPasswordManagerandSecureWallet_pyvz5g3wbhv24:0",
        };

        /// <summary>
        /// The dictionary uses its default comparer, which is ordinal and case-sensitive. So each
        /// spelling and casing of a publisher name that should match needs its own entry, as with
        /// the pairs that differ only in case or a trailing period. Several publishers share one
        /// origin array.
        /// </summary>
        private static Dictionary<string, string[]> OriginsByCompany = new Dictionary<string, string[]>
        {
            { "Google Inc", ChromeExtensionOrigins },
            { "YANDEX LLC", ChromeExtensionOrigins },
            { "Yandex LLC", ChromeExtensionOrigins },
            { "Opera Software ASA", ChromeExtensionOrigins },
            { "Opera Software AS", ChromeExtensionOrigins },
            { "WhiteHat Security, Inc.", ChromeExtensionOrigins },
            { "Vivaldi Technologies AS", ChromeExtensionOrigins },
            { "Comodo Security Solutions", ChromeExtensionOrigins },
            { "Brave Software, Inc.", ChromeExtensionOrigins },
            { "Apple Inc.", SafariExtensionOrigins },
            { "Mozilla Corporation", FirefoxExtensionOrigins },
            { "Waterfox Ltd.", FirefoxExtensionOrigins },
            { "Waterfox Ltd", FirefoxExtensionOrigins },
            { "Microsoft Windows", EdgeExtensionOrigins },
        };
    }
}
