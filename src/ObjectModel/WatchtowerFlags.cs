/*
 * Bit values marking an item to avoid or whose password needs changing.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public enum WatchtowerFlags {
		None=				0x000,
		Avoid=				0x001,
		ChangePassword= 	0x002,
	}
}
