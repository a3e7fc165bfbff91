/*
 * Reduces hosts and URLs to a registrable "naked" domain, first mapping alias hosts onto one
 * canonical host. It also matches URLs against domain patterns and converts Unicode hosts to their
 * IDN form. GetNakedDomainFromUrl parses the URL and passes its host through UrlTransform.Apply
 * and then GetNakedDomainFromHost. GetNakedDomainFromHost looks up suffix rules for the last label
 * in a JSON resource that is loaded once into a static field. UrlTransform holds an ordered table
 * of patterns anchored to the whole host, and the first pattern that matches rewrites the host.
 * Test runs fixed pairs of hosts and expected results through the same path of transforming the
 * host and then reducing it.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    internal static class UrlTools
    {
        /// <summary>
        /// Each call pairs an input host with its expected naked domain; the cases include mixed
        /// case, hosts of one to five labels, and Unicode and punycode labels.
        /// </summary>
        public static void Test()
        {
            CheckNakedDomain(null, null);

            CheckNakedDomain("COM", null);

            CheckNakedDomain("example.COM", "example.com");
            CheckNakedDomain("WwW.example.COM", "example.com");

            CheckNakedDomain(".com", null);
            CheckNakedDomain(".example", null);
            CheckNakedDomain(".example.com", null);
            CheckNakedDomain(".example.example", null);

            CheckNakedDomain("example", null);

            CheckNakedDomain("example.example", "example.example");
            CheckNakedDomain("b.example.example", "example.example");
            CheckNakedDomain("a.b.example.example", "example.example");

            CheckNakedDomain("biz", null);

            CheckNakedDomain("domain.biz", "domain.biz");
            CheckNakedDomain("b.domain.biz", "domain.biz");
            CheckNakedDomain("a.b.domain.biz", "domain.biz");

            CheckNakedDomain("com", null);

            CheckNakedDomain("example.com", "example.com");
            CheckNakedDomain("b.example.com", "example.com");
            CheckNakedDomain("a.b.example.com", "example.com");

            CheckNakedDomain("uk.com", null);

            CheckNakedDomain("example.uk.com", "example.uk.com");
            CheckNakedDomain("b.example.uk.com", "example.uk.com");
            CheckNakedDomain("a.b.example.uk.com", "example.uk.com");

            CheckNakedDomain("test.ac", "test.ac");

            CheckNakedDomain("mm", null);

            CheckNakedDomain("c.mm", null);
            CheckNakedDomain("b.c.mm", "b.c.mm");
            CheckNakedDomain("a.b.c.mm", "b.c.mm");

            CheckNakedDomain("jp", null);

            CheckNakedDomain("test.jp", "test.jp");
            CheckNakedDomain("www.test.jp", "test.jp");

            CheckNakedDomain("ac.jp", null);

            CheckNakedDomain("test.ac.jp", "test.ac.jp");
            CheckNakedDomain("www.test.ac.jp", "test.ac.jp");

            CheckNakedDomain("kyoto.jp", null);

            CheckNakedDomain("test.kyoto.jp", "test.kyoto.jp");

            CheckNakedDomain("ide.kyoto.jp", null);

            CheckNakedDomain("b.ide.kyoto.jp", "b.ide.kyoto.jp");
            CheckNakedDomain("a.b.ide.kyoto.jp", "b.ide.kyoto.jp");

            CheckNakedDomain("c.kobe.jp", null);

            CheckNakedDomain("b.c.kobe.jp", "b.c.kobe.jp");
            CheckNakedDomain("a.b.c.kobe.jp", "b.c.kobe.jp");

            CheckNakedDomain("city.kobe.jp", "city.kobe.jp");
            CheckNakedDomain("www.city.kobe.jp", "city.kobe.jp");

            CheckNakedDomain("ck", null);

            CheckNakedDomain("test.ck", null);

            CheckNakedDomain("b.test.ck", "b.test.ck");
            CheckNakedDomain("a.b.test.ck", "b.test.ck");

            CheckNakedDomain("www.ck", "www.ck");
            CheckNakedDomain("www.www.ck", "www.ck");

            CheckNakedDomain("us", null);

            CheckNakedDomain("test.us", "test.us");
            CheckNakedDomain("www.test.us", "test.us");

            CheckNakedDomain("ak.us", null);

            CheckNakedDomain("test.ak.us", "test.ak.us");
            CheckNakedDomain("www.test.ak.us", "test.ak.us");

            CheckNakedDomain("k12.ak.us", null);

            CheckNakedDomain("test.k12.ak.us", "test.k12.ak.us");
            CheckNakedDomain("www.test.k12.ak.us", "test.k12.ak.us");

            CheckNakedDomain("食狮.com.cn", "食狮.com.cn");
            CheckNakedDomain("食狮.公司.cn", "食狮.公司.cn");
            CheckNakedDomain("www.食狮.公司.cn", "食狮.公司.cn");
            CheckNakedDomain("shishi.公司.cn", "shishi.公司.cn");
            CheckNakedDomain("公司.cn", null);
            CheckNakedDomain("食狮.中国", "食狮.中国");
            CheckNakedDomain("www.食狮.中国", "食狮.中国");
            CheckNakedDomain("shishi.中国", "shishi.中国");
            CheckNakedDomain("中国", null);

            CheckNakedDomain("xn--85x722f.com.cn", "xn--85x722f.com.cn");
            CheckNakedDomain("xn--85x722f.xn--55qx5d.cn", "xn--85x722f.xn--55qx5d.cn");
            CheckNakedDomain("www.xn--85x722f.xn--55qx5d.cn", "xn--85x722f.xn--55qx5d.cn");
            CheckNakedDomain("shishi.xn--55qx5d.cn", "shishi.xn--55qx5d.cn");
            CheckNakedDomain("xn--55qx5d.cn", null);
            CheckNakedDomain("xn--85x722f.xn--fiqs8s", "xn--85x722f.xn--fiqs8s");
            CheckNakedDomain("www.xn--85x722f.xn--fiqs8s", "xn--85x722f.xn--fiqs8s");
            CheckNakedDomain("shishi.xn--fiqs8s", "shishi.xn--fiqs8s");
            CheckNakedDomain("xn--fiqs8s", null);
        }

        /// <summary>
        /// Applies the same alias transform as GetNakedDomainFromUrl before reducing, and reports a
        /// mismatch through The.Console.Secret instead of throwing.
        /// </summary>
        internal static void CheckNakedDomain(string from, string to)
        {
            to = to ?? "";
            string result = GetNakedDomainFromHost(UrlTransform.Apply(from));
            if(result != to)
                The.Console.Secret($"test fail: {from} -> {to ?? "<null>"} got {result ?? "<null>"}");
        }

        public static string GetHost(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var parsedUri)
                ? parsedUri.Host
                : null;
        }

        public static string GetNakedDomainFromHost(string host)
        {
            if(host is null)
                return null;

            // https://www.publicsuffix.org/list/public_suffix_list.dat
            host = host.ToLowerInvariant();

            // A host with a single label, such as "com", is returned as it is, lowercased.
            var parts = host.Split('.').ToList();
            if(parts.Count < 2)
                return host;

            // The last label selects the rule set and parts keeps the labels before it:
            // "a.b.example.com" gives extension "com" and parts [a, b, example].
            var extension = parts.Last();
            parts.RemoveAt(parts.Count - 1);

            // Find "public suffix", such as `.com` or `.co.uk`
            if(RulesJson is null)
                RulesJson = Json.TryParse(CoreResources.ReadString("TalroNix.OnePassword.Resources.public_suffix.json"));

            // Each rule entry, keyed by the last label, may hold arrays "e", "w" and "r"; they are
            // tried in that order, and the first entry that matches in each returns at once.
            var remainder = string.Join(".", parts);
            // When the extension has no entry, the whole host is returned, not cut down to two
            // labels.
            if(!(RulesJson[extension] is JObject rule))
                return host;

            // An exception entry matches only when remainder ends with a dot plus the entry, so at
            // least one label has to come before it. The result is the entry plus the extension:
            // for an entry "x.y" and host "w.x.y.z", remainder "w.x.y" matches and "x.y.z" is
            // returned.
            foreach(string exception in Json.GetArray<JValue>(rule, "e").Select(value => (value, exception: "" + value)).Where(a => remainder.EndsWith("." + a.exception)).Select(a => a.exception))
                return exception + "." + extension;

            // An empty wildcard entry matches every remainder; a non-empty one must be preceded by
            // a dot.
            foreach(string wildcard in Json.GetArray<JValue>(rule, "w").Select(value => (value, wildcard: "" + value)).Where(a => a.wildcard.Length == 0 || remainder.EndsWith("." + a.wildcard)).Select(a => a.wildcard))
            {
                // Keeps the wildcard's labels plus two (or two for an empty entry), capped at the
                // labels present, plus one for the extension. With host "a.b.c.mm" and an empty
                // entry, seg = min(3, 2) + 1 = 3, giving "b.c.mm". With "a.b.c.kobe.jp" and entry
                // "kobe", seg = min(4, 3) + 1 = 4, giving "b.c.kobe.jp".
                int seg = Math.Min(parts.Count, wildcard.Length > 0 ? 1 + wildcard.Count(x => x == '.') + 2 : 2);
                parts.Add(extension);
                seg += 1;
                return string.Join(".", parts.Skip(parts.Count - seg));
            }

            // Then regular expressions
            foreach(string regular in Json.GetArray<JValue>(rule, "r").Select(value => (value, regular: "" + value)).Where(a => remainder.EndsWith("." + a.regular)).Select(a => a.regular))
            {
                int seg = Math.Min(parts.Count, regular.Count(x => x == '.') + 2);
                parts.Add(extension);
                seg += 1;
                return string.Join(".", parts.Skip(parts.Count - seg));
            }

            // Otherwise no special rules apply to just concatenate the second level with the TLD
            return string.Join(".", parts.Last(), extension);
        }

        /// <summary>
        /// Filled by the first call that gets past the single-label check, then reused.
        /// </summary>
        private static JObject RulesJson;

        public static string GetNakedDomainFromUrl(string url)
        {
            if(Uri.TryCreate(url, UriKind.Absolute, out Uri parsedUri) || Uri.TryCreate("https://" + url, UriKind.Absolute, out parsedUri))
            {
                return GetNakedDomainFromHost(UrlTransform.Apply(parsedUri.Host));
            }
            else
            {
                return null;
            }
        }

        // Must match all of the URL
        public static bool IsUrlOfDomain(string url, string domainPattern)
        {
            if(domainPattern == null)
            {
                return false;
            }
            else if(domainPattern.IndexOf("*") >= 0)
            {
                // Only '*' is special: the rest of the pattern is escaped, each '*' becomes ".*",
                // and case is ignored.
                return Regex.IsMatch(url, Regex.Escape(domainPattern).Replace(@"\*", ".*"), RegexOptions.IgnoreCase);
            }
            else
            {
                // Without a wildcard the URL must equal the pattern exactly, ignoring case.
                return domainPattern.Equals(url, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Converts the hostname of a URL to IDN, if necessary.</summary>
        /// <param name="url">URL that may contain non-IDN domain</param>
        /// <returns>URL with domain in IDN</returns>
        public static string GetSafeUrl(string url, string defaultSchema = "https://")
        {
            // A URL with no scheme is retried with defaultSchema in front. It is rewritten only
            // when its host differs from its IDN form; otherwise, and when parsing fails, the
            // input comes back unchanged, without any added scheme.
            if(Uri.TryCreate(url, UriKind.Absolute, out var urlValue) ||
                Uri.TryCreate(defaultSchema + url, UriKind.Absolute, out urlValue))
            {
                if(urlValue.Host != urlValue.IdnHost)
                {
                    // The text comes from Uri.ToString, so it is normalised, for instance gaining
                    // a trailing slash after a bare host, and carries the scheme even if it was
                    // added above.
                    return new UriBuilder(urlValue)
                    {
                        Host = urlValue.IdnHost
                    }.Uri.ToString();
                }
            }

            return url;
        }
    }

    /// <summary>
    /// One alias rule: a case-insensitive pattern over the whole host and a replacement in which $1
    /// restores the captured leading labels.
    /// </summary>
    internal sealed class UrlTransform
    {
        /// <summary>
        /// Order matters because Apply takes the first pattern that matches. Most patterns capture
        /// the leading labels in group 1, so "mail.vendor-old.example" becomes
        /// "mail.vendor.example".
        /// </summary>
        private static readonly UrlTransform[] Transforms = new[]
        {
            new UrlTransform(replacement: "google.com", pattern: "^chrome-signin$"),
            new UrlTransform(replacement: "firefox.com", pattern: "^about:accounts$"),

            new UrlTransform(replacement: "wizzo.es", pattern: "^socialwallet.bbva.com$"),
            new UrlTransform(replacement: "$1campaignmonitor.com", pattern: "^((?:[^.]+\\.)*)(createsend.com)$"),
            new UrlTransform(replacement: "$1td.com", pattern: "^((?:[^.]+\\.)*)(td|tdcanadatrust)\\.com$"),
            new UrlTransform(replacement: "$1dropbox.com", pattern: "^((?:[^.]+\\.)*)(dropbox|getdropbox)\\.com$"),
            new UrlTransform(replacement: "$1citi.com", pattern: "^((?:[^.]+\\.)*)(citi|citibank|citicards)\\.com$"),
            new UrlTransform(replacement: "$1microsoft.com", pattern: "^((?:[^.]+\\.)*)(microsoft|live|passport|msn|hotmail|outlook)\\.com$"),
            new UrlTransform(replacement: "$137signals.com", pattern: "^((?:[^.]+\\.)*)(37signals|basecamphq|backpackit|campfirenow|highrisehq)\\.com$"),
            new UrlTransform(replacement: "$1vendor.example", pattern: "^((?:[^.]+\\.)*)(vendor-old\\.example|vendor-legacy\\.example)$"),
            new UrlTransform(replacement: "$1nelnet.net", pattern: "^((?:[^.]+\\.)*)nelnet.com$"),
            new UrlTransform(replacement: "$1apple.com", pattern: "^((?:[^.]+\\.)*)(apple|icloud|me).com$"),
            new UrlTransform(replacement: "$1squarespace.com", pattern: "^((?:[^.]+\\.)*)(squarespace|sqsp).com$"),
            new UrlTransform(replacement: "$1capitalone360.com", pattern: "^((?:[^.]+\\.)*)ingdirect.com$"),

            new UrlTransform(replacement: "$1stackoverflow.com", pattern: "^((?:[^.]+\\.)*)(stackexchange|stackoverflow|serverfault|superuser)\\.com$"),
            new UrlTransform(replacement: "$1wordpress.com", pattern: "^((?:[^.]+\\.)*)gravatar\\.com$"),
            new UrlTransform(replacement: "$1express-scripts.com", pattern: "^((?:[^.]+\\.)*)medcohealth.com$"),
            new UrlTransform(replacement: "$1ebay.com", pattern: "^((?:[^.]+\\.)*)ebay.(com|co\\.uk|de|ca|fr|com\\.au|es|at|be|com\\.cn|com\\.hk|in|ie|it|co\\.jp|com\\.my|nl|ph|pl|com\\.sg|ch|co\\.th|vn)$"),
            new UrlTransform(replacement: "$1ebay.com", pattern: "^((?:[^.]+\\.)*)global\\.gmarket\\.co\\.kr$"),
            new UrlTransform(replacement: "$1ebay.com", pattern: "^((?:[^.]+\\.)*)tradera\\.com$"),
            new UrlTransform(replacement: "$1ebay.com", pattern: "^((?:[^.]+\\.)*)ruten\\.com\\.tw$"),
            new UrlTransform(replacement: "$1ebay.com", pattern: "^((?:[^.]+\\.)*)gittigidiyor\\.com$"),
            new UrlTransform(replacement: "$1amazon.com", pattern: "^((?:[^.]+\\.)*)amazon.(com|co\\.uk|de|ca|com\\.au|com\\.br|cn|fr|in|it|co\\.jp|com\\.mx|nl|es)$")
        };

        public static string Apply(string host)
        {
            if(host is null)
                return null;

            // Patterns are tried in table order and evaluation stops at the first success; a host
            // that matches none is returned as given.
            var result = Transforms.Select(t => (t, match: t.Regex.Match(host))).Where(a => a.match.Success).Select(a => a.match.Result(a.t.Replacement)).FirstOrDefault();
            return result ?? host;
        }

        private readonly Regex Regex;
        private readonly string Replacement;

        private UrlTransform(string replacement, string pattern)
        {
            Replacement = replacement;
            // Each pattern is compiled once with the static table and ignores case, so hosts need
            // not be lowercased first.
            Regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.ECMAScript);
        }
    }
}
