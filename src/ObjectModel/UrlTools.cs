using TalroNix.OnePassword;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
    public static class UrlTools
    {
        /// <summary>
        /// Self-check of domain reduction; mismatches are only written to the console, and null
        /// expectations are compared as empty strings.
        /// </summary>
        public static void Test()
        {
            Test(null, null);
            Test("COM", null);
            Test("example.COM", "example.com");
            Test("WwW.example.COM", "example.com");
            Test(".com", null);
            Test(".example", null);
            Test(".example.com", null);
            Test(".example.example", null);
            Test("example", null);
            Test("example.example", "example.example");
            Test("b.example.example", "example.example");
            Test("a.b.example.example", "example.example");

            Test("biz", null);
            Test("domain.biz", "domain.biz");
            Test("b.domain.biz", "domain.biz");
            Test("a.b.domain.biz", "domain.biz");

            Test("com", null);
            Test("example.com", "example.com");
            Test("b.example.com", "example.com");
            Test("a.b.example.com", "example.com");

            Test("uk.com", null);
            Test("example.uk.com", "example.uk.com");
            Test("b.example.uk.com", "example.uk.com");
            Test("a.b.example.uk.com", "example.uk.com");

            Test("test.ac", "test.ac"); // Default rule. (test.ac is wildcard!)

            Test("mm", null); // Default rule.
            Test("c.mm", null); // Default rule. (b.c.mm is wildcard!)
            Test("b.c.mm", "b.c.mm"); // Wildcard rule.
            Test("a.b.c.mm", "b.c.mm"); // Wildcard rule.

            Test("jp", null); // Domain name itself on the public suffix list.
            Test("test.jp", "test.jp"); // Domain registered on the public suffix list.
            Test("www.test.jp", "test.jp"); // Other subdomains.

            Test("ac.jp", null); // Domain name itself on the public suffix list.
            Test("test.ac.jp", "test.ac.jp"); // Domain registered on the public suffix list.
            Test("www.test.ac.jp", "test.ac.jp"); // Other subdomains.

            Test("kyoto.jp", null); // Domain name itself on the public suffix list.
            Test("test.kyoto.jp", "test.kyoto.jp"); // Domain registered on the public suffix list.
            Test("ide.kyoto.jp", null); // Domain name itself on the public suffix list.
            Test("b.ide.kyoto.jp", "b.ide.kyoto.jp"); // Domain registered on the public suffix list.
            Test("a.b.ide.kyoto.jp", "b.ide.kyoto.jp"); // Other subdomains.

            Test("c.kobe.jp", null); // Domain name itself on the public suffix list.
            Test("b.c.kobe.jp", "b.c.kobe.jp"); // Domain registered on the public suffix list.
            Test("a.b.c.kobe.jp", "b.c.kobe.jp"); // Other subdomains.
            Test("city.kobe.jp", "city.kobe.jp"); // Exception to the wildcard rule above.
            Test("www.city.kobe.jp", "city.kobe.jp"); // Other subdomains of the exception to the wildcard rule above.

            Test("ck", null); // Domain name itself on the public suffix list.
            Test("test.ck", null); // Wildcard match.
            Test("b.test.ck", "b.test.ck"); // Wildcard match.
            Test("a.b.test.ck", "b.test.ck"); // Wildcard match.
            Test("www.ck", "www.ck"); // Exception to the wildcard rule above.
            Test("www.www.ck", "www.ck"); // Other subdomains of the exception to the wildcard rule above.

            Test("us", null); // Domain name itself on the public suffix list.
            Test("test.us", "test.us"); // Domain registered on the public suffix list.
            Test("www.test.us", "test.us"); // Other subdomains.

            Test("ak.us", null); // Domain name itself on the public suffix list.
            Test("test.ak.us", "test.ak.us"); // Domain registered on the public suffix list.
            Test("www.test.ak.us", "test.ak.us"); // Other subdomains.

            Test("k12.ak.us", null); // Domain name itself on the public suffix list.
            Test("test.k12.ak.us", "test.k12.ak.us"); // Domain registered on the public suffix list.
            Test("www.test.k12.ak.us", "test.k12.ak.us"); // Other subdomains.

            // U Label tests.
            Test("食狮.com.cn", "食狮.com.cn");
            Test("食狮.公司.cn", "食狮.公司.cn");
            Test("www.食狮.公司.cn", "食狮.公司.cn");
            Test("shishi.公司.cn", "shishi.公司.cn");
            Test("公司.cn", null); // Domain name itself on the public suffix list.
            Test("食狮.中国", "食狮.中国");
            Test("www.食狮.中国", "食狮.中国");
            Test("shishi.中国", "shishi.中国");
            Test("中国", null); // Domain name itself on the public suffix list.

            // A Label tests.
            Test("xn--85x722f.com.cn", "xn--85x722f.com.cn");
            Test("xn--85x722f.xn--55qx5d.cn", "xn--85x722f.xn--55qx5d.cn");
            Test("www.xn--85x722f.xn--55qx5d.cn", "xn--85x722f.xn--55qx5d.cn"); // Another subdomain.
            Test("shishi.xn--55qx5d.cn", "shishi.xn--55qx5d.cn"); // Yet another subdomain.
            Test("xn--55qx5d.cn", null); // Domain name itself on the public suffix list.
            Test("xn--85x722f.xn--fiqs8s", "xn--85x722f.xn--fiqs8s");
            Test("www.xn--85x722f.xn--fiqs8s", "xn--85x722f.xn--fiqs8s"); // Another subdomain.
            Test("shishi.xn--fiqs8s", "shishi.xn--fiqs8s"); // Yet another subdomain.
            Test("xn--fiqs8s", null); // Domain name itself on the public suffix list.
        }

        /// <summary>
        /// Reduces a host to its registered domain using public-suffix rules grouped by top-level
        /// label in the embedded JSON: "e" holds exceptions, "w" wildcards and "r" regular
        /// suffixes, each written without the TLD.
        /// </summary>
        public static string GetNakedDomainFromHost(string host)
        {
            if (host == null) return null;

            host = host.ToLowerInvariant();
            var labels = host.Split('.').ToList();
            // A single-label host comes back unchanged, and so does an empty string.
            if (labels.Count < 2) return host;


            // Break the host into pieces.
            var tld = labels.Last();
            labels.RemoveAt(labels.Count - 1);

            // The rules are parsed once, on first use, and cached for later calls.
            if (RulesJson == null) {
                RulesJson = Json.TryParse(CoreResources.ReadString("TalroNix.OnePassword.Resources.public_suffix.json"));
            }
            var remainder = string.Join(".", labels);
            var rules = RulesJson[tld] as JObject;
            // A TLD with no rule entry returns the full host rather than a reduced one.
            if (rules == null) return host;

            foreach (var exception in Json.GetArray<JValue>(rules, "e").Select(value => new { value, exception = value.ToString() }).Where(a => remainder.EndsWith("." + a.exception)).Select(a => a.exception)) {
                // Contained in exceptions list.
                // foo.bar.exception.example.offset
                var offset = exception + "." + tld;
                return offset;
            }
            // An empty wildcard stands for "*.tld" and matches every remainder.
            foreach (var wildcard in Json.GetArray<JValue>(rules, "w").Select(value => new { value, wildcard = value.ToString() }).Where(a => a.wildcard.Length == 0 || remainder.EndsWith("." + a.wildcard)).Select(a => a.wildcard)) {
                // Domain contains a wildcard and matches rule (and is not an exception).
                // foo.wildcard.bar.wildcard.example.offset
                var count = Math.Min(labels.Count, wildcard.Length > 0 ? 1 + wildcard.Count(x => x == '.') + 2 : 2); // Hax.
                labels.Add(tld);
                ++count;
                var offset = string.Join(".", labels.Skip(labels.Count - count));
                return offset;
            }
            foreach (var regular in Json.GetArray<JValue>(rules, "r").Select(value => new { value, regular = value.ToString() }).Where(a => remainder.EndsWith("." + a.regular)).Select(a => a.regular)) {
                // Contained in the regular suffix list.
                // foo.bar.regular.example.offset
                var count = Math.Min(labels.Count, regular.Count(x => x == '.') + 2);
                labels.Add(tld);
                ++count;
                var offset = string.Join(".", labels.Skip(labels.Count - count));
                return offset;
            }

            // Assume registered.
            // foo.bar.assume.registered.offset
            return string.Join(".", labels.Last(), tld);
        }

        public static string GetNakedDomainFromUrl(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                Uri.TryCreate("https://" + url, UriKind.Absolute, out uri)) {
                return GetNakedDomainFromHost(UrlTransform.Apply(uri.Host));
            }
            else {
                return null;
            }
        }

        internal static void Test(string from, string to)
        {
            to = to ?? "";
            var offset = GetNakedDomainFromHost(UrlTransform.Apply(from));
            if (offset != to) {
                Console.WriteLine($"WTF: {from} -> {to ?? "<null>"} got {offset ?? "<null>"}");
            }
        }

        private static JObject RulesJson;
    }
}
