using System;
using System.Text.RegularExpressions;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    internal static class UrlTools
    {
        /// <summary>
        /// Self-check of the transform and naked-domain logic; failures are only logged, never
        /// thrown.
        /// </summary>
        public static void Test()
        {
            arx(null, null);

            arx("COM", null);

            arx("example.COM", "example.com");
            arx("WwW.example.COM", "example.com");

            arx(".com", null);
            arx(".example", null);
            arx(".example.com", null);
            arx(".example.example", null);

            arx("example", null);

            arx("example.example", "example.example");
            arx("b.example.example", "example.example");
            arx("a.b.example.example", "example.example");

            arx("biz", null);

            arx("domain.biz", "domain.biz");
            arx("b.domain.biz", "domain.biz");
            arx("a.b.domain.biz", "domain.biz");

            arx("com", null);

            arx("example.com", "example.com");
            arx("b.example.com", "example.com");
            arx("a.b.example.com", "example.com");

            arx("uk.com", null);

            arx("example.uk.com", "example.uk.com");
            arx("b.example.uk.com", "example.uk.com");
            arx("a.b.example.uk.com", "example.uk.com");

            arx("test.ac", "test.ac");

            arx("mm", null);

            arx("c.mm", null);
            arx("b.c.mm", "b.c.mm");
            arx("a.b.c.mm", "b.c.mm");

            arx("jp", null);

            arx("test.jp", "test.jp");
            arx("www.test.jp", "test.jp");

            arx("ac.jp", null);

            arx("test.ac.jp", "test.ac.jp");
            arx("www.test.ac.jp", "test.ac.jp");

            arx("kyoto.jp", null);

            arx("test.kyoto.jp", "test.kyoto.jp");

            arx("ide.kyoto.jp", null);

            arx("b.ide.kyoto.jp", "b.ide.kyoto.jp");
            arx("a.b.ide.kyoto.jp", "b.ide.kyoto.jp");

            arx("c.kobe.jp", null);

            arx("b.c.kobe.jp", "b.c.kobe.jp");
            arx("a.b.c.kobe.jp", "b.c.kobe.jp");

            arx("city.kobe.jp", "city.kobe.jp");
            arx("www.city.kobe.jp", "city.kobe.jp");

            arx("ck", null);

            arx("test.ck", null);

            arx("b.test.ck", "b.test.ck");
            arx("a.b.test.ck", "b.test.ck");

            arx("www.ck", "www.ck");
            arx("www.www.ck", "www.ck");

            arx("us", null);

            arx("test.us", "test.us");
            arx("www.test.us", "test.us");

            arx("ak.us", null);

            arx("test.ak.us", "test.ak.us");
            arx("www.test.ak.us", "test.ak.us");

            arx("k12.ak.us", null);

            arx("test.k12.ak.us", "test.k12.ak.us");
            arx("www.test.k12.ak.us", "test.k12.ak.us");

            arx("食狮.com.cn", "食狮.com.cn");
            arx("食狮.公司.cn", "食狮.公司.cn");
            arx("www.食狮.公司.cn", "食狮.公司.cn");
            arx("shishi.公司.cn", "shishi.公司.cn");
            arx("公司.cn", null);
            arx("食狮.中国", "食狮.中国");
            arx("www.食狮.中国", "食狮.中国");
            arx("shishi.中国", "shishi.中国");
            arx("中国", null);

            arx("xn--85x722f.com.cn", "xn--85x722f.com.cn");
            arx("xn--85x722f.xn--55qx5d.cn", "xn--85x722f.xn--55qx5d.cn");
            arx("www.xn--85x722f.xn--55qx5d.cn", "xn--85x722f.xn--55qx5d.cn");
            arx("shishi.xn--55qx5d.cn", "shishi.xn--55qx5d.cn");
            arx("xn--55qx5d.cn", null);
            arx("xn--85x722f.xn--fiqs8s", "xn--85x722f.xn--fiqs8s");
            arx("www.xn--85x722f.xn--fiqs8s", "xn--85x722f.xn--fiqs8s");
            arx("shishi.xn--fiqs8s", "shishi.xn--fiqs8s");
            arx("xn--fiqs8s", null);
        }

        internal static void arx(string from, string to)
        {
            // A null expectation is compared as "", because GetNakedDomainFromHost returns "" when
            // the host is itself a public suffix.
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

        /// <summary>
        /// Reduces a host to the domain it is registered under, using the public-suffix rules keyed
        /// by last label: "e" exceptions, "w" wildcards, then "r" plain rules. Example:
        /// "a.b.example.uk.com" gives "example.uk.com".
        /// </summary>
        public static string GetNakedDomainFromHost(string host)
        {
            if(host is null)
                return null;

            // https://www.publicsuffix.org/list/public_suffix_list.dat
            host = host.ToLowerInvariant();

            var parts = host.Split('.').ToList();
            // A single label such as "example" is returned unchanged; the self-checks expect ""
            // here.
            if(parts.Count < 2)
                return host;

            var extension = parts.Last();
            parts.RemoveAt(parts.Count - 1);

            // Find "public suffix", such as `.com` or `.co.uk`
            if(RulesJson is null)
                RulesJson = Json.TryParse(CoreResources.ReadString("TalroNix.OnePassword.Resources.public_suffix.json"));

            var remainder = string.Join(".", parts);
            // A last label with no rule entry returns the whole host.
            if(!(RulesJson[extension] is JObject rule))
                return host;

            // An exception rule ends the walk at that label, so the exception plus the last label
            // is the registered domain.
            foreach(string exception in Json.GetArray<JValue>(rule, "e").Select(value => (value, exception: "" + value)).Where(a => remainder.EndsWith("." + a.exception)).Select(a => a.exception))
                return exception + "." + extension;

            foreach(string wildcard in Json.GetArray<JValue>(rule, "w").Select(value => (value, wildcard: "" + value)).Where(a => a.wildcard.Length == 0 || remainder.EndsWith("." + a.wildcard)).Select(a => a.wildcard))
            {
                // An empty wildcard means "*.tld": keep three labels, so "a.b.c.mm" gives
                // "b.c.mm". A named wildcard keeps its labels plus two more. Math.Min caps this at
                // the labels present.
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
                // '*' matches any run of characters and the rest is matched literally, with no
                // anchors, so the pattern may match only part of the URL.
                return Regex.IsMatch(url, Regex.Escape(domainPattern).Replace(@"\*", ".*"), RegexOptions.IgnoreCase);
            }
            else
            {
                return domainPattern.Equals(url, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Converts the hostname of a URL to IDN, if necessary.</summary>
        /// <param name="url">URL that may contain non-IDN domain</param>
        /// <returns>URL with domain in IDN</returns>
        public static string GetSafeUrl(string url, string defaultSchema = "https://")
        {
            if(Uri.TryCreate(url, UriKind.Absolute, out var urlValue) ||
                Uri.TryCreate(defaultSchema + url, UriKind.Absolute, out urlValue))
            {
                // Only hosts that need IDN encoding are rebuilt; other URLs are returned exactly
                // as passed, not normalised.
                if(urlValue.Host != urlValue.IdnHost)
                {
                    return new UriBuilder(urlValue)
                    {
                        Host = urlValue.IdnHost
                    }.Uri.ToString();
                }
            }

            return url;
        }
    }

    internal sealed class UrlTransform
    {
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

            var result = Transforms.Select(t => (t, match: t.Regex.Match(host))).Where(a => a.match.Success).Select(a => a.match.Result(a.t.Replacement)).FirstOrDefault();
            return result ?? host;
        }

        private readonly Regex Regex;
        private readonly string Replacement;

        private UrlTransform(string replacement, string pattern)
        {
            Replacement = replacement;
            // ECMAScript mode limits \w and \d to ASCII; IgnoreCase lets mixed-case hosts match.
            Regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.ECMAScript);
        }
    }
}
