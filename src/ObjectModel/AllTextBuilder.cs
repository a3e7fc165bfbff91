using System.Linq;
using System.Text;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>Builds a all text string from multiple string source after normalizing it adequately for Item Store.</summary>
	public sealed class AllTextBuilder
	{
		private const char AllTextSeparator = '\n';

		private readonly StringBuilder StringBuilder = new StringBuilder();

		public void Reset()
		{
			StringBuilder.Length = 0;
		}

		/// <summary>
		/// Null or empty strings are skipped. Each added string ends with '\n', so Add("a"),
		/// Add(""), Add("b") gives "a\nb\n".
		/// </summary>
		public void Add(string s)
		{
			if (s?.Length>0)
			{
				StringBuilder.Append(s);
				StringBuilder.Append(AllTextSeparator);
			}
		}

		public override string ToString()
		{
			return StringBuilder.ToString();
		}
	}
}
