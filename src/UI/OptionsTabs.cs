/*
 * Options tabs with fixed indexes, General zero through About five.
 */
namespace TalroNix.OnePassword.UI {
	public enum OptionsTabs {
		General= 0,
		Security= 1,
		Browser= 2,
		Network= 3,
		Update= 4,
		About= 5,
	}
}
