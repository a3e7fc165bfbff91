/*
 * Splits an absolute URL into a scheme, a list of parts (the host followed by each decoded path
 * segment) and a case-insensitive map of decoded query arguments. The constructor parses once and
 * fills Parts and Values, and GetPart, GetValue and the two Visit helpers only read them. SetValue
 * leaves the instance as it is: it writes a new URL string from the stored pieces and parses that
 * again. ToString keeps returning the text the instance was built from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace TalroNix.OnePassword
{
    internal sealed class ParsedUrl
    {
        private readonly string Original;
        public string Scheme { get; }
        public int PartsCount => Parts.Count;
        public readonly List<string> Parts = new List<string>();
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ParsedUrl(string url)
        {
            // A null url is treated as empty, which fails Uri.TryCreate and leaves Scheme null
            // with no parts or values.
            Original = url ?? "";
            var chars = Original.ToCharArray();
            for(int i = 0; i < chars.Length; i++)
            {
                if(chars[i] == '?')
                {
                    break;
                }
                else if(chars[i] == '&')
                {
                    chars[i] = '?';
                    Original = new string(chars);
                    break;
                }
            }

            if(Uri.TryCreate(Original, UriKind.Absolute, out var uri))
            {
                Scheme = uri.Scheme;

                Parts.Add(uri.Host);
                if(uri.Segments != null)
                    Parts.AddRange(uri.Segments.Select(segment => (segment: segment, part: segment.TrimEnd('/'))).Where(a => a.part.Length > 0).Select(a => WebUtility.UrlDecode(a.part)));
                if(!string.IsNullOrEmpty(uri.Query))
                    ParseQueryString(uri.Query);
            }
            else
            {
                Scheme = null;
            }
        }

        public string GetPart(int index)
        {
            return (index >= 0 && index < Parts.Count)
                ? Parts[index]
                : null;
        }

        public string GetValue(string name)
        {
            return Values.TryGetValue(name, out var value) ? value : null;
        }

        /// <summary>
        /// Calls visit only when the argument exists, unless includeNull asks for a call with null
        /// as well.
        /// </summary>
        public void VisitString(string name, Action<string> visit, bool includeNull = false)
        {
            var value = GetValue(name);
            if(value != null || includeNull)
                visit(value);
        }

        /// <summary>
        /// A missing or non-numeric argument falls back to defaultValue; with no default, visit is
        /// not called.
        /// </summary>
        public void VisitInt(string name, Action<int> visit, int? defaultValue = null)
        {
            if(!int.TryParse(GetValue(name) ?? "", out int value))
            {
                if(defaultValue.HasValue)
                    value = defaultValue.Value;
                else
                    return;
            }

            visit(value);
        }

        /// <summary>
        /// Rebuilds the URL from Scheme, the host with its port, the path Parts and Values and
        /// returns a new instance; this one is not changed. A null value removes the argument, an
        /// empty value keeps just the bare name.
        /// </summary>
        public ParsedUrl SetValue(string argument, string value)
        {
            var builder = new System.Text.StringBuilder(Scheme);
            builder.Append("://");
            // Parts[0] holds the host alone, so the authority (host and port) stands in its place.
            builder.Append(string.Join("/", Uri.TryCreate(Original, UriKind.Absolute, out var uri) ? Parts.Skip(1).Prepend(uri.Authority) : Parts));

            // count is the number of arguments written so far and picks '?' or '&'; it becomes -1
            // once argument is met, so the argument is not appended again after the loop.
            int count = 0;
            foreach(var kv in Values)
            {
                if(count == 0)
                {
                    builder.Append("?");
                }
                else
                {
                    builder.Append("&");
                }

                if(string.Equals(kv.Key, argument, StringComparison.OrdinalIgnoreCase))
                {
                    if(value != null)
                    {
                        builder.Append(kv.Key);
                        if(value.Length > 0)
                        {
                            builder.Append("=");
                            builder.Append(WebUtility.UrlEncode(value));
                        }
                    }
                    count = -1;
                }
                else
                {
                    builder.Append(kv.Key);

                    if(kv.Value?.Length > 0)
                    {
                        builder.Append("=");
                        builder.Append(WebUtility.UrlEncode(kv.Value));
                    }

                    if(count >= 0)
                        count++;
                }
            }

            // Example: with Values {a=1}, SetValue("b", "x y") gives "?a=1&b=x+y", since UrlEncode
            // writes spaces as '+'.
            if(count >= 0 && value != null)
            {
                builder.Append(count == 0 ? "?" : "&");

                builder.Append(argument);
                if(value.Length > 0)
                {
                    builder.Append("=");
                    builder.Append(WebUtility.UrlEncode(value));
                }
            }

            return new ParsedUrl(builder.ToString());
        }

        public override string ToString()
        {
            return Original;
        }

        /// <summary>
        /// Splits pairs on '&amp;' and each pair at its first '=', so "a=1=2&amp;b" yields a="1=2"
        /// and b="" (a bare name gets an empty value, not null). A repeated name keeps its last
        /// value, and the empty pair in "&amp;&amp;" is stored under the empty name.
        /// </summary>
        private void ParseQueryString(string queryString)
        {
            if(queryString.StartsWith("?"))
                queryString = queryString.Remove(0, 1);

            int length = queryString?.Length ?? 0;
            for(int startIndex = 0; startIndex < length;)
            {
                int nameAt = startIndex;
                int valueAt = -1;
                while(startIndex < length)
                {
                    var ch = queryString[startIndex];
                    if(ch == '=')
                    {
                        if(valueAt < 0)
                            valueAt = startIndex;
                    }
                    else if(ch == '&')
                        break;

                    startIndex++;
                }

                string name, value;
                if(valueAt >= 0)
                {
                    name = queryString.Substring(nameAt, valueAt - nameAt);
                    value = queryString.Substring(valueAt + 1, startIndex - valueAt - 1);
                }
                else
                {
                    name = queryString.Substring(nameAt, startIndex - nameAt);
                    value = null;
                }

                Values[WebUtility.UrlDecode(name ?? "")] = WebUtility.UrlDecode(value ?? "");

                // Steps over the '&' that ended the pair, or past the end of the string.
                startIndex++;
            }
        }
    }
}
