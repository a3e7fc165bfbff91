/*
 * Builds a case-insensitive search predicate. The input is split at whitespace into fragments, and
 * double-quoted runs are kept whole. A sample matches only when it is non-empty and contains every
 * fragment; null, blank or quote-only input matches everything.
 */
using System;
using System.Linq;

namespace TalroNix.OnePassword.UI.ViewModels
{
    sealed class StringMatcher
    {
        public Func<string, bool> IsMatching { get; }

        /// <summary>
        /// Parsing stops after maxFragments fragments, and any later words are ignored.
        /// </summary>
        public StringMatcher(string input, int maxFragments = 50)
        {
            if (input != null)
            {
                var fragments = new System.Collections.Generic.List<string>();

                int cursor = 0;
                while (cursor < input.Length && fragments.Count < maxFragments)
                {
                    while (cursor < input.Length && char.IsWhiteSpace(input[cursor]))
                    {
                        ++cursor;
                    }

                    if (cursor == input.Length)
                    {
                        break;
                    }
                    // A quoted fragment runs to the next quote or the end of input, so an unclosed
                    // quote takes the rest; "" adds nothing.
                    if (input[cursor] == '"')
                    {
                        ++cursor;
                        int t = cursor;
                        while (cursor < input.Length && input[cursor] != '"')
                        {
                            ++cursor;
                        }

                        if (t < cursor)
                        {
                            fragments.Add(input.Substring(t, cursor - t));
                        }

                        // Steps past the closing quote; at the end of input this moves the cursor
                        // beyond Length, which the loop condition also ends on.
                        ++cursor;
                    }
                    else
                    {
                        int t = cursor;
                        // An unquoted word also stops at a quote, so ab"cd" yields ab and cd.
                        while (cursor < input.Length && !char.IsWhiteSpace(input[cursor]) && input[cursor] != '"')
                        {
                            ++cursor;
                        }

                        if (t < cursor)
                        {
                            fragments.Add(input.Substring(t, cursor - t));
                        }
                    }
                }

                if (fragments.Count > 0)
                {
                    // For input new "red car", "Red Car New" matches but "red new" does not; the
                    // comparison uses the current culture.
                    IsMatching = sample => (sample?.Length > 0) && fragments.All(x => sample.IndexOf(x, StringComparison.CurrentCultureIgnoreCase) >= 0);
                    return;
                }
            }

            IsMatching = sample => true;
        }
    }
}
