/*
 * Wraps a non-null ScreenItem so it can sit in a part list.
 */
using System;
namespace TalroNix.OnePassword {
  internal class ItemPart : Part {

    public ScreenItem Item { get; }

    public ItemPart(ScreenItem item) {
      AccessibleValueName = "item";
      Item = item ?? throw new ArgumentNullException("item");
    }
  }
}
