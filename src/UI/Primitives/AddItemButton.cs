/*
 * Ranks categories by their uuid's position in a fixed list, for ordering them.
 */
using System;
using System.Windows.Controls;

using TalroNix.OnePassword.Core.LocalDatabase;

namespace TalroNix.OnePassword.UI.Primitives
{
  class AddItemButton {
    public static readonly System.Collections.Generic.List<System.String> CategoryUuidOrder = new System.Collections.Generic.List<string>(new [] { "001", "003", "002", "004", "005", "006" });

    /// <summary>
    /// Unlisted uuids rank Int32.MaxValue and so sort after all listed ones; for example, "002"
    /// ranks 2.
    /// </summary>
    static int RankCategory(CategoryRow category) {
      var rank = CategoryUuidOrder.IndexOf(category.Uuid);

      return rank >= 0
        ? rank
        : Int32.MaxValue;
    }
  }
}
