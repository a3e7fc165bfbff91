/*
 * A part for an item's modification date, accessibly labelled "last modified".
 */
namespace TalroNix.OnePassword {
	internal sealed class DateUpdatedPart : ItemPart {
		public DateUpdatedPart(ScreenItem item) : base(item) {
			AccessibleLabelName = "last modified";
			AccessibleValueName = "last modified";
		}
	}
}
