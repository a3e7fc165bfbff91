/*
 * Maps a host name to a canonical host by running it against a fixed, ordered list of regular
 * expression rules. Apply tries the rules in order and returns the replacement from the first
 * match, or the host unchanged when none match; null stays null. Most rules capture any leading
 * subdomain labels in group 1 and put them back in front of the canonical name.
 */
using TalroNix.OnePassword;
using System.Linq;
using System.Text.RegularExpressions;

namespace TalroNix.OnePassword.ObjectModel
{
    public sealed class UrlTransform
    {
        private readonly Regex Regex;
        private readonly string Replacement;

        public static string Apply(string host)
        {
            if (host == null) return null;
            // Example: "a.vendor-short.example" matches no earlier rule and matches the vendor
            // rule with group 1 "a.", giving "a.vendor.example".
            return (from t in Transforms let match = t.Regex.Match(host) where match.Success select match.Result(t.Replacement)).FirstOrDefault() ?? host;
        }

        private UrlTransform(string replacement, string pattern)
        {
            Replacement = replacement;
            // Matching ignores case. ECMAScript mode limits the pattern features and makes \w and
            // \d match ASCII only.
            Regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.ECMAScript);
        }

        /// <summary>
        /// Order matters because only the first matching rule applies. Rules whose replacement has
        /// no $1 replace the whole host.
        /// </summary>
        private static readonly UrlTransform[] Transforms = {
            new UrlTransform("google.com", "^chrome-signin$"),
            new UrlTransform("firefox.com", "^about:accounts$"),

            new UrlTransform("wizzo.es", "^socialwallet.bbva.com$"),
            new UrlTransform("$1campaignmonitor.com", "^((?:[^.]+\\.)*)(createsend.com)$"),
            new UrlTransform("$1td.com", "^((?:[^.]+\\.)*)(td|tdcanadatrust)\\.com$"),
            new UrlTransform("$1dropbox.com", "^((?:[^.]+\\.)*)(dropbox|getdropbox)\\.com$"),
            new UrlTransform("$1citi.com", "^((?:[^.]+\\.)*)(citi|citibank|citicards)\\.com$"),
            new UrlTransform("$1microsoft.com", "^((?:[^.]+\\.)*)(microsoft|live|passport|msn|hotmail|outlook)\\.com$"),
            new UrlTransform("$137signals.com", "^((?:[^.]+\\.)*)(37signals|basecamphq|backpackit|campfirenow|highrisehq)\\.com$"),
            new UrlTransform("$1vendor.example", "^((?:[^.]+\\.)*)(vendor-short\\.example|vendor-legacy\\.example)$"),
            new UrlTransform("$1nelnet.net", "^((?:[^.]+\\.)*)nelnet.com$"),
            new UrlTransform("$1apple.com", "^((?:[^.]+\\.)*)(apple|icloud|me).com$"),
            new UrlTransform("$1squarespace.com", "^((?:[^.]+\\.)*)(squarespace|sqsp).com$"),
            new UrlTransform("$1capitalone360.com", "^((?:[^.]+\\.)*)ingdirect.com$"),
            new UrlTransform("$1stackoverflow.com", "^((?:[^.]+\\.)*)(stackexchange|stackoverflow|serverfault|superuser)\\.com$"),
            new UrlTransform("$1wordpress.com", "^((?:[^.]+\\.)*)gravatar\\.com$"),
            new UrlTransform("$1express-scripts.com", "^((?:[^.]+\\.)*)medcohealth.com$"),

            new UrlTransform("$1ebay.com", "^((?:[^.]+\\.)*)ebay.(com|co\\.uk|de|ca|fr|com\\.au|es|at|be|com\\.cn|com\\.hk|in|ie|it|co\\.jp|com\\.my|nl|ph|pl|com\\.sg|ch|co\\.th|vn)$"),
            new UrlTransform("$1ebay.com", "^((?:[^.]+\\.)*)global\\.gmarket\\.co\\.kr$"),
            new UrlTransform("$1ebay.com", "^((?:[^.]+\\.)*)tradera\\.com$"),
            new UrlTransform("$1ebay.com", "^((?:[^.]+\\.)*)ruten\\.com\\.tw$"),
            new UrlTransform("$1ebay.com", "^((?:[^.]+\\.)*)gittigidiyor\\.com$"),
            new UrlTransform("$1amazon.com", "^((?:[^.]+\\.)*)amazon.(com|co\\.uk|de|ca|com\\.au|com\\.br|cn|fr|in|it|co\\.jp|com\\.mx|nl|es)$")
        };
    }
}
