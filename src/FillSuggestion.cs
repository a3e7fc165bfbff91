/*
 * Holds one ranked fill candidate: a required item, an optional URI, a rank and an exact-match
 * flag.
 */
using System;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	struct FillSuggestion
	{
		public readonly ScreenItem Item;
		public readonly Uri Uri;
		public readonly float Rank;
		public readonly bool IsExactMatch;

		public FillSuggestion(ScreenItem item, Uri uri, float rank, bool isExactMatch)
		{
			Item = item ?? throw new ArgumentNullException(nameof(item));
			Uri = uri;
			Rank = rank;
			IsExactMatch = isExactMatch;
		}
	}
}
