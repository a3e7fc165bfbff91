using System;
using TalroNix.OnePassword.ObjectModel;

namespace TalroNix.OnePassword.Browsers
{
  /// <summary>
  /// Fill suggestion.
  /// </summary>
  internal struct FillSuggestion
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="FillSuggestion"/> struct.
    /// </summary>
    /// <param name="item">Item to fill.</param>
    /// <param name="uri">URI that matched the suggestion.</param>
    /// <param name="rank">Rank.</param>
    /// <param name="isExactMatch">Whether is exact match with <paramref name="uri"/>.</param>
    public FillSuggestion(ItemData item, Uri uri, float rank, bool isExactMatch)
    {
      // Item is the only required argument; a null item throws here, so every constructed
      // suggestion carries something to fill.
      this.Item = item ?? throw new ArgumentNullException(nameof(item));
      // Uri, rank and match flag are stored unchecked, so a null Uri is accepted.
      this.Uri = uri;
      this.Rank = rank;
      this.IsExactMatch = isExactMatch;
    }

    /// <summary>
    /// Item to fill.
    /// </summary>
    public readonly ItemData Item;

    /// <summary>
    /// URI that matched the suggestion.
    /// </summary>
    public readonly Uri Uri;

    /// <summary>
    /// Relevance rank. The higher the more similar to the related <see cref = "Uri"/>.
    /// </summary>
    public readonly float Rank;

    /// <summary>
    /// Whether is exact match.
    /// </summary>
    public readonly bool IsExactMatch;
  }
}
