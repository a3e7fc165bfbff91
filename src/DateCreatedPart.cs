/*
 * A part for an item's creation date, accessibly labelled "created".
 */
namespace TalroNix.OnePassword {
	internal sealed class DateCreatedPart : ItemPart {
		public DateCreatedPart(ScreenItem item) : base(item) {
			AccessibleLabelName = "created";
			AccessibleValueName = "created";
		}
	}
}
