using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Represents a string matching operation, typically based on fragments specified by the end user.
    /// </summary>
    internal sealed class StringMatcher
    {
        public Func<string, bool> IsMatching { get; }

        /// <summary>
        /// Parses the specified input into fragments that samples are matched against.
        /// </summary>
        public StringMatcher(string input, int maxFragments = 50)
        {
            // Goal: parse a quoted search string into multiple fragments: aaa "bb b" cc -> [aaa, bb b, cc]

            if (input != null)
            {
                var fragments = new List<string>();
                var index = 0;

                while (index < input.Length && fragments.Count < maxFragments)
                {
                    while (index < input.Length && char.IsWhiteSpace(input[index]))
                        index++;

                    if (index == input.Length)
                        break;

                    if (input[index] == '"')
                    {
                        index++;
                        var start = index;
                        while (index < input.Length && input[index] != '"')
                            index++;

                        if (start < index)
                        {
                            fragments.Add(input.Substring(start, index - start));
                        }

                        // This may step one past the end; the outer loop condition stops there.
                        index++; // either index == input.Length or input[index] == '"'
                    }
                    else
                    {
                        var start = index;
                        while (index < input.Length && !char.IsWhiteSpace(input[index]) && input[index] != '"')
                            index++;

                        if (start < index)
                        {
                            fragments.Add(input.Substring(start, index - start));
                        }
                    }
                }
                // Every fragment must occur, case-insensitively in the current culture, and null
                // or empty samples never match.
                if (fragments.Count > 0)
                {
                    IsMatching = sample =>
                    {
                        return sample?.Length > 0 && fragments.All(x => sample.IndexOf(x, StringComparison.CurrentCultureIgnoreCase) >= 0);
                    };
                    return;
                }
            }

            // Null input, or input with no fragments such as only spaces, matches everything,
            // including null samples.
            IsMatching = sample => true;
        }
    }
}
