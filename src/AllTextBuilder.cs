/*
 * Collects non-empty strings into one text, each followed by a newline, so callers can Reset, Add
 * pieces and read the joined result with ToString.
 */
using System.Text;

namespace TalroNix.OnePassword
{
    internal sealed class AllTextBuilder
    {
        private readonly StringBuilder StringBuilder = new System.Text.StringBuilder();
        private const char AllTextSeparator = '\n';

        public void Reset()
        {
            StringBuilder.Length = 0;
        }

        public void Add(string s)
        {
            // Null and empty strings are skipped, so they never add a blank line.
            if (s?.Length > 0)
            {
                StringBuilder.Append(s);
                StringBuilder.Append(AllTextSeparator);
            }
        }

        public override string ToString() => StringBuilder.ToString();
    }
}
