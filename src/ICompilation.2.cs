using System.Collections.Generic;

namespace TalroNix.OnePassword
{
	interface ICompilation
	{
		string Title { get; }

		/// <summary>
		/// Returns a sequence that may be lazy, so enumerating it twice may filter twice.
		/// </summary>
		IEnumerable<ScreenItem> Filter(IEnumerable<ScreenItem> items);
		bool ContainsVault(ScreenVault vault);
	}
}
