/*
 * Which part, if any, gets focus on load: title or value.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public enum FocusOnLoad {
		Nothing,
		Title,
		Value,
	}
}
